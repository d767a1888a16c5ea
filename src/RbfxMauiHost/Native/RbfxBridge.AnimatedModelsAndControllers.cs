/*
 * Wraps the native animated-model and animation-controller entry points in calls that each return
 * an RbfxApiResult. Every wrapper clears the shared interopError_ text, makes one native call and
 * casts its integer code to RbfxApiResult. If the native library or the entry point cannot be
 * loaded, the loader's message is kept in interopError_ and NotImplemented is returned; any other
 * exception reaches the caller. Output parameters get a neutral value before the call, so a failed
 * load leaves zero, false, -1, Stopped or an empty string behind. Name getters copy NUL-terminated
 * UTF-8 text out of a fixed-size buffer, while the NullOut, NullBuffer and Raw variants give the
 * native side zero or caller-supplied pointers in place of managed outputs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Calls the pointer-taking form of this getter with a zero output pointer, so only the native
    /// status code comes back and no value is read on either side.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetAnimationLodBiasNullOut(ulong componentHandle)
    {
        try
        {
            // Cleared before the call so that a message left by an earlier failed load does not
            // stay in interopError_ when this call succeeds.
            interopError_ = string.Empty;
            // The integer code is cast with no range check, so a code that RbfxApiResult does not
            // name comes through as an unnamed enum value rather than an error.
            return (RbfxApiResult)rbfx_animated_model_get_animation_lod_bias_raw(componentHandle, IntPtr.Zero);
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
    /// The bias crosses as a plain float with no clamping or validation here, so any range rule
    /// belongs to the native side.
    /// </summary>
    internal static RbfxApiResult AnimatedModelSetLodBias(ulong componentHandle, float lodBias)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_set_lod_bias(componentHandle, lodBias);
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

    internal static RbfxApiResult AnimatedModelGetLodBias(ulong componentHandle, out float lodBias)
    {
        // Set before the try block because an out parameter must be assigned on every path,
        // including the catch paths that return early; callers see 0 when no native code ran.
        lodBias = 0f;
        try
        {
            interopError_ = string.Empty;
            // The out float is passed by reference to the native call, which writes the value
            // straight into the caller's variable.
            return (RbfxApiResult)rbfx_animated_model_get_lod_bias(componentHandle, out lodBias);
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

    internal static RbfxApiResult AnimatedModelSetOccluder(ulong componentHandle, bool enable)
    {
        try
        {
            interopError_ = string.Empty;
            // Booleans cross the boundary as integers: true becomes 1 and false becomes 0.
            return (RbfxApiResult)rbfx_animated_model_set_occluder(componentHandle, enable ? 1 : 0);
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

    internal static RbfxApiResult AnimatedModelGetOccluder(ulong componentHandle, out bool occluder)
    {
        // Defaults to false so a failed load reads as "not an occluder".
        occluder = false;
        try
        {
            interopError_ = string.Empty;
            // The native side writes an integer flag into a fresh local that is then turned into a
            // bool; any nonzero value counts as true, so a written 2 reads back as true just as 1
            // does.
            var result = rbfx_animated_model_get_occluder(componentHandle, out var value);
            occluder = value != 0;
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
    /// Same 1/0 encoding as the occluder setter, applied to the occludee flag.
    /// </summary>
    internal static RbfxApiResult AnimatedModelSetOccludee(ulong componentHandle, bool enable)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_set_occludee(componentHandle, enable ? 1 : 0);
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

    internal static RbfxApiResult AnimatedModelGetOccludee(ulong componentHandle, out bool occludee)
    {
        occludee = false;
        try
        {
            interopError_ = string.Empty;
            // Same integer-to-bool reading as the occluder getter: zero is false, anything else is
            // true.
            var result = rbfx_animated_model_get_occludee(componentHandle, out var value);
            occludee = value != 0;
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

    internal static RbfxApiResult AnimatedModelGetBoneCount(ulong componentHandle, out uint boneCount)
    {
        // Zero on a failed load, which a caller cannot tell apart from a model with no bones
        // except by the returned code.
        boneCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_bone_count(componentHandle, out boneCount);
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
    /// Passes a zero output pointer to the pointer-taking form of the bone-count entry point and
    /// returns only its status code.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetBoneCountNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_bone_count_raw(componentHandle, IntPtr.Zero);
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
    /// Hands a caller-owned buffer pointer and its capacity in bytes straight through; the caller
    /// allocates and frees that memory, and the capacity is not checked against the real buffer
    /// size here.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetBoneNameByIndexRaw(
        ulong componentHandle,
        uint boneIndex,
        IntPtr outName,
        uint outNameCapacity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_bone_name_by_index(componentHandle, boneIndex, outName, outNameCapacity);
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
    /// Reads one bone name into a temporary unmanaged buffer and decodes it; boneName is empty
    /// unless the native code returns Ok.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetBoneNameByIndex(ulong componentHandle, uint boneIndex, out string boneName)
    {
        boneName = string.Empty;
        // 256 bytes of unmanaged memory; the same 256 is passed as the capacity and bounds the
        // read loop, so all three must change together.
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            // Goes through the Raw wrapper, which already clears interopError_ and turns load
            // failures into NotImplemented, so this method needs no catch of its own.
            var result = AnimatedModelGetBoneNameByIndexRaw(componentHandle, boneIndex, buffer, 256);
            // On any code other than Ok the buffer is never read and boneName keeps its empty
            // default.
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            var bytes = new List<byte>();
            // Copies bytes up to the first zero; if no zero appears within 256 bytes, all 256 are
            // kept. For example the bytes of "Hips" followed by a zero give four bytes and the
            // name "Hips".
            for (var i = 0; i < 256; ++i)
            {
                var value = Marshal.ReadByte(buffer, i);
                if (value == 0)
                {
                    break;
                }

                bytes.Add(value);
            }

            // A zero first byte gives an empty name together with Ok. Encoding.UTF8 substitutes a
            // replacement character for invalid sequences instead of throwing.
            boneName = bytes.Count == 0 ? string.Empty : Encoding.UTF8.GetString(bytes.ToArray());
            return RbfxApiResult.Ok;
        }
        finally
        {
            // Freed in finally so the block is released on the early non-Ok return and also if
            // decoding throws.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Passes a zero buffer pointer with a capacity of 1, so the native side receives a size that
    /// claims room while no buffer exists; only the status code is returned.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetBoneNameByIndexNullBuffer(ulong componentHandle, uint boneIndex)
    {
        return AnimatedModelGetBoneNameByIndexRaw(componentHandle, boneIndex, IntPtr.Zero, 1);
    }

    internal static RbfxApiResult AnimatedModelGetBoneParentIndexByIndex(ulong componentHandle, uint boneIndex, out int parentBoneIndex)
    {
        // -1 rather than 0 as the default because 0 can be a real bone index, so a failed load is
        // not mistaken for a parent at index 0.
        parentBoneIndex = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_bone_parent_index_by_index(componentHandle, boneIndex, out parentBoneIndex);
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

    internal static RbfxApiResult AnimatedModelGetMorphCount(ulong componentHandle, out uint morphCount)
    {
        // Zero on a failed load, the same as for a model with no morphs; the returned code tells
        // the two apart.
        morphCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_morph_count(componentHandle, out morphCount);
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
    /// Morph-count counterpart of the null-output bone-count call: a zero pointer goes to the
    /// pointer-taking entry point and only the code comes back.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetMorphCountNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_morph_count_raw(componentHandle, IntPtr.Zero);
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
    /// Index and weight are passed unchecked; an index at or above the count from
    /// AnimatedModelGetMorphCount is left to the native side to reject.
    /// </summary>
    internal static RbfxApiResult AnimatedModelSetMorphWeight(ulong animatedModelHandle, uint morphIndex, float weight)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_set_morph_weight(animatedModelHandle, morphIndex, weight);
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

    internal static RbfxApiResult AnimatedModelGetMorphWeight(ulong animatedModelHandle, uint morphIndex, out float outWeight)
    {
        // Zero on a failed load, which a caller cannot tell apart from a weight of zero without
        // checking the returned code.
        outWeight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_morph_weight(animatedModelHandle, morphIndex, out outWeight);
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
    /// Passes a zero pointer for the weight output so that only the native status code for this
    /// index comes back.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetMorphWeightNullOut(ulong animatedModelHandle, uint morphIndex)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_morph_weight_raw(animatedModelHandle, morphIndex, IntPtr.Zero);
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
    /// Pointer and capacity go through unchanged, as in the bone-name Raw wrapper; memory ownership
    /// stays with the caller.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetMorphNameByIndexRaw(
        ulong animatedModelHandle,
        uint morphIndex,
        IntPtr outName,
        uint outNameCapacity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_get_morph_name_by_index(
                animatedModelHandle,
                morphIndex,
                outName,
                outNameCapacity);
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
    /// Uses the same 256-byte read-until-zero scheme as the bone-name getter, applied to morph
    /// names; morphName stays empty on any non-Ok code.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetMorphNameByIndex(ulong animatedModelHandle, uint morphIndex, out string morphName)
    {
        morphName = string.Empty;
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            // The Raw wrapper handles load failures, so only the finally block below is needed
            // here, to release the buffer.
            var result = AnimatedModelGetMorphNameByIndexRaw(animatedModelHandle, morphIndex, buffer, 256);
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            var bytes = new List<byte>();
            // When no zero appears before 256 bytes, the name is cut at 256 bytes, which can split
            // a multi-byte UTF-8 character; the decoder then yields a replacement character for
            // the fragment.
            for (var i = 0; i < 256; ++i)
            {
                var value = Marshal.ReadByte(buffer, i);
                if (value == 0)
                {
                    break;
                }

                bytes.Add(value);
            }

            morphName = bytes.Count == 0 ? string.Empty : Encoding.UTF8.GetString(bytes.ToArray());
            return RbfxApiResult.Ok;
        }
        finally
        {
            // Runs on every path, including the early return, so the buffer never outlives this
            // call.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Zero buffer pointer with a claimed capacity of 1, as in the bone-name counterpart; only the
    /// status code is returned.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetMorphNameByIndexNullBuffer(ulong animatedModelHandle, uint morphIndex)
    {
        return AnimatedModelGetMorphNameByIndexRaw(animatedModelHandle, morphIndex, IntPtr.Zero, 1);
    }

    /// <summary>
    /// Takes only the model handle; no index or weight is chosen here.
    /// </summary>
    internal static RbfxApiResult AnimatedModelResetAllMorphs(ulong animatedModelHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_reset_all_morphs(animatedModelHandle);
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

    internal static RbfxApiResult AttachAnimationController(ulong nodeHandle, out ulong componentHandle)
    {
        // 0 is left in the output when no native code ran; any other value is an opaque handle
        // written by the native side.
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_animation_controller(nodeHandle, out componentHandle);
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
    /// Unlike AnimationControllerPlay, this takes the layer as a byte and looped as a bool,
    /// converting looped to 1 or 0 before the call; a fade time is passed along with the animation
    /// name.
    /// </summary>
    internal static RbfxApiResult AnimationPlay(ulong componentHandle, string animationName, byte layer, bool looped, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_play(componentHandle, animationName, layer, looped ? 1 : 0, fadeTime);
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
    /// looped is passed as the int given, so values other than 0 and 1 reach the native side
    /// unchanged, and the layer is a full int rather than a byte.
    /// </summary>
    internal static RbfxApiResult AnimationControllerPlay(ulong animatedModelHandle, string animationPath, int layer, int looped)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_play(animatedModelHandle, animationPath, layer, looped);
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
    /// Reaches the same native entry point as AnimationControllerPlay through an overload that
    /// takes the path as a raw pointer, so a caller can pass IntPtr.Zero or hand-built bytes; the
    /// caller owns that memory and it has to stay valid for the duration of the call.
    /// </summary>
    internal static RbfxApiResult AnimationControllerPlayRaw(ulong animatedModelHandle, IntPtr animationPath, int layer, int looped)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_play(animatedModelHandle, animationPath, layer, looped);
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
    /// The animation is identified by path and layer together; the fade-out time is passed
    /// unchanged.
    /// </summary>
    internal static RbfxApiResult AnimationControllerStop(ulong animatedModelHandle, string animationPath, int layer, float fadeOutSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_stop(animatedModelHandle, animationPath, layer, fadeOutSeconds);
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
    /// Speed is passed unchanged; no sign or range check happens on this side.
    /// </summary>
    internal static RbfxApiResult AnimationControllerSetSpeed(ulong animatedModelHandle, string animationPath, int layer, float speed)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_set_speed(animatedModelHandle, animationPath, layer, speed);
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

    internal static RbfxApiResult AnimationControllerGetPlayingAnimationCount(ulong animatedModelHandle, out uint count)
    {
        // Zero on a failed load, so an empty count is only meaningful together with an Ok code.
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_playing_animation_count(animatedModelHandle, out count);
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
    /// Unlike the bone and morph name getters, this uses a managed 512-byte array marshalled by the
    /// runtime, so there is no unmanaged block to free.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetPlayingAnimationNameByIndex(
        ulong animatedModelHandle,
        uint index,
        out string animationPath,
        out int layer)
    {
        animationPath = string.Empty;
        layer = 0;
        try
        {
            interopError_ = string.Empty;
            const int capacity = 512;
            var buffer = new byte[capacity];
            // layer is an out argument written by the native call itself, so it holds whatever the
            // native side wrote even when the code is not 0, while the path is decoded only on 0.
            var result = rbfx_animation_controller_get_playing_animation_name_by_index(
                animatedModelHandle,
                index,
                buffer,
                capacity,
                out layer);
            // Success is tested against the raw integer 0 here, not against RbfxApiResult.Ok.
            if (result == 0)
            {
                // The whole 512-byte array is decoded and only trailing zeros are trimmed. A new
                // array starts all zero, so a 15-byte ASCII path followed by 497 zeros decodes to
                // those 15 characters. A zero inside the text is not removed, and any bytes
                // written after it stay in the string.
                animationPath = Encoding.UTF8.GetString(buffer).TrimEnd('\0');
            }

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
    /// The normalized time is passed as given; no clamping happens on this side.
    /// </summary>
    internal static RbfxApiResult AnimationControllerSetTime(ulong animatedModelHandle, string animationPath, int layer, float normalizedTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_set_time(animatedModelHandle, animationPath, layer, normalizedTime);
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
    /// Starts a fade-in for the animation at this path and layer over fadeTime, passed unchanged.
    /// </summary>
    internal static RbfxApiResult AnimationControllerFadeIn(ulong animatedModelHandle, string animationPath, int layer, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_fade_in(animatedModelHandle, animationPath, layer, fadeTime);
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
    /// Pointer-path overload of the fade-in entry point; the caller may pass IntPtr.Zero or its own
    /// bytes and keeps ownership of them.
    /// </summary>
    internal static RbfxApiResult AnimationControllerFadeInRaw(ulong animatedModelHandle, IntPtr animationPath, int layer, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_fade_in(animatedModelHandle, animationPath, layer, fadeTime);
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
    /// Same path-and-layer addressing as the fade-in call, reaching the native fade-out entry
    /// point.
    /// </summary>
    internal static RbfxApiResult AnimationControllerFadeOut(ulong animatedModelHandle, string animationPath, int layer, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_fade_out(animatedModelHandle, animationPath, layer, fadeTime);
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
    /// Target weight and fade time go to the native side in one call; neither is validated here.
    /// </summary>
    internal static RbfxApiResult AnimationControllerSetWeight(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        float targetWeight,
        float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_set_weight(
                animatedModelHandle,
                animationPath,
                layer,
                targetWeight,
                fadeTime);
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
    /// Pointer-path overload of the weight call, for callers that pass IntPtr.Zero or their own
    /// bytes as the path.
    /// </summary>
    internal static RbfxApiResult AnimationControllerSetWeightRaw(
        ulong animatedModelHandle,
        IntPtr animationPath,
        int layer,
        float targetWeight,
        float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_set_weight(
                animatedModelHandle,
                animationPath,
                layer,
                targetWeight,
                fadeTime);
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
    /// Sends target speed, target weight and one fade time in a single native call and returns
    /// state, weight and speed through outputs, so no separate AnimationControllerGetState call is
    /// needed to read them.
    /// </summary>
    internal static RbfxApiResult AnimationControllerApplyTrackProfile(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        float targetSpeed,
        float targetWeight,
        float fadeTime,
        out RbfxAnimationPlayState state,
        out float weight,
        out float speed)
    {
        // Stopped and zeros are what the caller sees if the library or export is missing, since
        // the native call then never runs.
        state = RbfxAnimationPlayState.Stopped;
        weight = 0f;
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            var result = rbfx_animation_controller_apply_track_profile(
                animatedModelHandle,
                animationPath,
                layer,
                targetSpeed,
                targetWeight,
                fadeTime,
                out var playState,
                out weight,
                out speed);
            // The play state arrives in its own local and is cast to RbfxAnimationPlayState
            // without validation; the cast runs whatever code the call returned, so the outputs
            // are filled even on a non-Ok result.
            state = (RbfxAnimationPlayState)playState;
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
    /// Reads play state, weight and speed for one path and layer; on a failed load the outputs stay
    /// Stopped, 0 and 0.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetState(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out RbfxAnimationPlayState state,
        out float weight,
        out float speed)
    {
        state = RbfxAnimationPlayState.Stopped;
        weight = 0f;
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            var result = rbfx_animation_controller_get_state(
                animatedModelHandle,
                animationPath,
                layer,
                out var playState,
                out weight,
                out speed);
            // Cast after the call returns, with no range check, so an unnamed state value passes
            // through as is.
            state = (RbfxAnimationPlayState)playState;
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
    /// Pointer outputs let a caller pass IntPtr.Zero for any of the three values, or its own
    /// memory; nothing is read back on this side.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStateRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outState,
        IntPtr outWeight,
        IntPtr outSpeed)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_state(
                animatedModelHandle,
                animationPath,
                layer,
                outState,
                outWeight,
                outSpeed);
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
    /// normalizedTime is written by the native side through the by-reference out argument; it stays
    /// 0 when no native code ran.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetTime(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out float normalizedTime)
    {
        normalizedTime = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_time(
                animatedModelHandle,
                animationPath,
                layer,
                out normalizedTime);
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
    /// Pointer-output form of the time getter; the caller supplies or omits the output location.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetTimeRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outNormalizedTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_time(
                animatedModelHandle,
                animationPath,
                layer,
                outNormalizedTime);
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
    /// looped comes back as the raw integer, not turned into a bool as the occluder getters do, so
    /// any nonzero value the native side writes is preserved.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetLoopedCurrent(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out int looped)
    {
        looped = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_looped_current(
                animatedModelHandle,
                animationPath,
                layer,
                out looped);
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
    /// Pointer-output form of the current-looped getter; a zero pointer asks only for the status
    /// code.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetLoopedCurrentRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outLooped)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_looped_current(
                animatedModelHandle,
                animationPath,
                layer,
                outLooped);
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
    /// Reads a separate native value from the current-looped getter, returned in the same raw
    /// integer form.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetLoopedRequested(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out int looped)
    {
        looped = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_looped_requested(
                animatedModelHandle,
                animationPath,
                layer,
                out looped);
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
    /// Pointer-output form of the requested-looped getter; output memory belongs to the caller.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetLoopedRequestedRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outLooped)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_looped_requested(
                animatedModelHandle,
                animationPath,
                layer,
                outLooped);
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
    /// Fade-in seconds are returned as a float through the by-reference out argument, 0 when no
    /// native code ran.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeInSecondsCurrent(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out float fadeSeconds)
    {
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_in_seconds_current(
                animatedModelHandle,
                animationPath,
                layer,
                out fadeSeconds);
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
    /// Pointer-output form of the current fade-in getter; the caller may pass IntPtr.Zero.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeInSecondsCurrentRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_in_seconds_current(
                animatedModelHandle,
                animationPath,
                layer,
                outFadeSeconds);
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
    /// Reads a separate native value from the current fade-in getter, with the same 0 default on a
    /// failed load.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeInSecondsRequested(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out float fadeSeconds)
    {
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_in_seconds_requested(
                animatedModelHandle,
                animationPath,
                layer,
                out fadeSeconds);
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
    /// Fade-out counterpart of the current fade-in getter, with the same out-parameter handling.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeOutSecondsCurrent(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        out float fadeSeconds)
    {
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_out_seconds_current(
                animatedModelHandle,
                animationPath,
                layer,
                out fadeSeconds);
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
    /// Pointer-output form of the current fade-out getter; nothing is written on the managed side.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeOutSecondsCurrentRaw(
        ulong animatedModelHandle,
        string animationPath,
        int layer,
        IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_out_seconds_current(
                animatedModelHandle,
                animationPath,
                layer,
                outFadeSeconds);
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
