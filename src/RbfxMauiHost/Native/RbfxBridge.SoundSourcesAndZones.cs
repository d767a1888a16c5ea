/*
 * Forwards sound-source and zone property reads and writes from managed code to native engine
 * entry points, converting each native integer status into an RbfxApiResult. Every wrapper follows
 * the same sequence. It clears the shared static interopError_ field, makes one native call, and
 * returns that call's status. If the library or the symbol cannot be loaded, it stores the
 * exception message in interopError_ and returns NotImplemented instead of throwing. Getters
 * preset their out values before the call, and the NullOut variants pass a zero address instead of
 * an output location. The attach methods return the component and zone handles that the other
 * methods take as their first argument.
 */
using System;
using System.Text;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Passes nint.Zero where the native function expects an output address, so no time position
    /// comes back and the caller receives only the status code that the native side produces for a
    /// missing output location.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetTimePositionNullOut(ulong componentHandle)
    {
        try
        {
            // interopError_ is one static field shared by every wrapper, so it only ever describes
            // the most recent call. Clearing it here means a successful call also erases the
            // message left by an earlier failed load.
            interopError_ = string.Empty;
            // The integer returned by the native call is cast straight to RbfxApiResult. C# enum
            // casts never fail, so a code with no matching named member reaches the caller
            // unchanged as a numeric value.
            return (RbfxApiResult)rbfx_sound_source_get_time_position(componentHandle, nint.Zero);
        }
        catch (DllNotFoundException ex)
        {
            // Only a missing library and a missing entry point are turned into NotImplemented. Any
            // other exception thrown during the native call is not caught and propagates to the
            // caller.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // A library that loads but lacks this particular export ends up here. Other wrappers
            // in the same library can still succeed, so NotImplemented applies to this one call
            // rather than to the whole bridge.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sends the frequency unchanged, with no range or NaN check on the managed side. Whatever
    /// limits apply are enforced, if at all, by the native function, and any rejection shows up
    /// only in the returned status.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetFrequency(ulong componentHandle, float frequency)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_set_frequency(componentHandle, frequency);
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
    /// Reads the frequency through an out parameter bound directly to the native call, so no
    /// intermediate copy is made on the managed side.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetFrequency(ulong componentHandle, out float outFrequency)
    {
        // Assigning the out value before the try block satisfies C#'s definite-assignment rule on
        // the catch paths. A caller that receives NotImplemented therefore always sees 0 in
        // outFrequency.
        outFrequency = 0f;
        try
        {
            interopError_ = string.Empty;
            // The status is returned without being inspected. Callers must check for Ok before
            // trusting outFrequency, because on any other code the value is whatever remains after
            // the native call.
            return (RbfxApiResult)rbfx_sound_source_get_frequency(componentHandle, out outFrequency);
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
    /// Uses the same native function name as SoundSourceGetFrequency but passes a zero address.
    /// This selects a separate declaration of that entry point that takes nint instead of an out
    /// float.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetFrequencyNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_frequency(componentHandle, nint.Zero);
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
    /// Passes panning straight through. Clamping or validation of the value, if any, happens only
    /// on the native side.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetPanning(ulong componentHandle, float panning)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_set_panning(componentHandle, panning);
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
    /// The getter counterpart to SoundSourceSetPanning. It presets outPanning to 0f so that the
    /// value is defined on the NotImplemented paths.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetPanning(ulong componentHandle, out float outPanning)
    {
        outPanning = 0f;
        try
        {
            interopError_ = string.Empty;
            // The native status is forwarded as-is. A non-Ok result does not reset outPanning, so
            // callers should branch on the returned code first.
            return (RbfxApiResult)rbfx_sound_source_get_panning(componentHandle, out outPanning);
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
    /// Returns only the status for a panning read with a null output address. It shares its entry
    /// point name with SoundSourceGetPanning, which is resolved through a separate nint
    /// declaration.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetPanningNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_panning(componentHandle, nint.Zero);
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
    /// autoRemoveMode is sent as a raw int with no mapping to named modes. Which integers are
    /// meaningful is decided entirely by the native side.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetAutoRemoveMode(ulong componentHandle, int autoRemoveMode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_set_auto_remove_mode(componentHandle, autoRemoveMode);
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
    /// Returns the mode as the same raw int that SoundSourceSetAutoRemoveMode accepts, so a value
    /// read here can be written back unchanged.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetAutoRemoveMode(ulong componentHandle, out int outAutoRemoveMode)
    {
        // A preset value of 0 is what callers see when the library or symbol is missing. It cannot
        // be told apart from a genuine mode 0 unless the returned status is checked.
        outAutoRemoveMode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_auto_remove_mode(componentHandle, out outAutoRemoveMode);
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
    /// Performs a status-only auto-remove-mode read with a zero output address, so nothing is
    /// written back to managed memory.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetAutoRemoveModeNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_auto_remove_mode(componentHandle, nint.Zero);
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
    /// Converts the native unsigned flag into a bool, where any nonzero value counts as playing.
    /// </summary>
    internal static RbfxApiResult SoundSourceIsPlaying(ulong componentHandle, out bool isPlaying)
    {
        isPlaying = false;
        try
        {
            interopError_ = string.Empty;
            // The flag is received into a local uint and not directly into isPlaying, because the
            // native side reports an integer and not a managed bool.
            uint inout = 0;
            var r = (RbfxApiResult)rbfx_sound_source_is_playing(componentHandle, out inout);
            // The conversion runs whatever status came back, so on a non-Ok code isPlaying
            // reflects the contents of inout after the call. For example, 0 gives false, while 1
            // or 255 both give true.
            isPlaying = inout != 0;
            return r;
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
    /// typeStr is forwarded without a null or empty check. Its conversion to native text is
    /// governed by the native declaration, and an unknown type name is reported through the
    /// returned status.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetSoundType(ulong componentHandle, string typeStr)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_set_sound_type(componentHandle, typeStr);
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
    /// Reads the sound type into a fixed 128-byte buffer and decodes it as UTF-8 text up to the
    /// first zero byte.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetSoundType(ulong componentHandle, out string outType)
    {
        // outType starts as an empty string, so every early return and both catch paths leave the
        // caller with "" rather than null.
        outType = string.Empty;
        try
        {
            interopError_ = string.Empty;
            // The buffer is allocated fresh on each call and its length is passed alongside it.
            // The native side is told it may write at most 128 bytes.
            var buf = new byte[128];
            var r = (RbfxApiResult)rbfx_sound_source_get_sound_type(componentHandle, buf, buf.Length);
            // On any non-Ok status the method returns before decoding, so outType remains empty
            // and none of the buffer contents are used.
            if (r != RbfxApiResult.Ok)
                return r;
            // Locates the terminating zero byte. For example, if the native call writes 0x41 0x42
            // 0x00, the terminator is at index 2, the length is 2, and outType decodes to "AB".
            var terminator = Array.IndexOf(buf, (byte)0);
            // With no zero byte anywhere, all 128 bytes are decoded. If a multibyte UTF-8 sequence
            // is cut off at the last byte, Encoding.UTF8 decodes that fragment as a replacement
            // character.
            var length = terminator < 0 ? buf.Length : terminator;
            outType = Encoding.UTF8.GetString(buf, 0, length);
            // Ok is returned explicitly here because r was already confirmed to be Ok by the
            // earlier check.
            return RbfxApiResult.Ok;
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
    /// Maps the bool to 1 or 0 before the call, so the native side only ever receives one of those
    /// two integers for this setting.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetSoundLooped(ulong componentHandle, bool looped)
    {
        try
        {
            interopError_ = string.Empty;
            // Only the two integer values 0 and 1 can reach the native function from this path,
            // even though the native parameter could hold others.
            return (RbfxApiResult)rbfx_sound_source_set_sound_looped(componentHandle, looped ? 1 : 0);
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
    /// The read counterpart to SoundSourceSetSoundLooped. It turns the native integer back into a
    /// bool.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetSoundLooped(ulong componentHandle, out bool outLooped)
    {
        outLooped = false;
        try
        {
            interopError_ = string.Empty;
            // The out var takes whatever type the native declaration uses, and the integer it
            // receives is then reduced to a bool.
            var r = (RbfxApiResult)rbfx_sound_source_get_sound_looped(componentHandle, out var inout);
            // Any nonzero value becomes true, so a native 1 round-trips to the looped = true that
            // SoundSourceSetSoundLooped sends. As with SoundSourceIsPlaying, the conversion runs
            // before the status is returned.
            outLooped = inout != 0;
            return r;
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
    /// Attaches a 3D sound source to the node identified by nodeHandle and returns the new
    /// component's handle. The SoundSource3D wrappers below take that handle as their
    /// componentHandle.
    /// </summary>
    internal static RbfxApiResult NodeAttachSoundSource3D(ulong nodeHandle, out ulong outComponentHandle)
    {
        // A handle of 0 is what the caller receives when the native function is unavailable,
        // because the catch paths return without touching outComponentHandle.
        outComponentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            // The returned handle is passed back without validation. A caller should use it only
            // after checking that the returned status is Ok.
            return (RbfxApiResult)rbfx_node_attach_sound_source_3d(nodeHandle, out outComponentHandle);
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
    /// Forwards the near distance without any managed-side comparison to the far distance. Keeping
    /// the two consistent is left to the caller or the native side.
    /// </summary>
    internal static RbfxApiResult SoundSource3DSetNearDistance(ulong componentHandle, float nearDistance)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_set_near_distance(componentHandle, nearDistance);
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
    /// Reads the near distance and presets the value to 0f, so a missing library or symbol yields 0
    /// together with NotImplemented.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetNearDistance(ulong componentHandle, out float outNearDistance)
    {
        outNearDistance = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_near_distance(componentHandle, out outNearDistance);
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
    /// Makes a status-only near-distance read with nint.Zero in place of the output address.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetNearDistanceNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_near_distance(componentHandle, nint.Zero);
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
    /// Forwards the far distance independently of the near distance. Setting far below near is not
    /// prevented here.
    /// </summary>
    internal static RbfxApiResult SoundSource3DSetFarDistance(ulong componentHandle, float farDistance)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_set_far_distance(componentHandle, farDistance);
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
    /// Reads the far distance, and the returned status must be checked before using outFarDistance.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetFarDistance(ulong componentHandle, out float outFarDistance)
    {
        outFarDistance = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_far_distance(componentHandle, out outFarDistance);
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
    /// Makes a status-only far-distance read through the nint declaration of the same entry point.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetFarDistanceNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_far_distance(componentHandle, nint.Zero);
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
    /// Passes the rolloff factor through unchanged. No sign or range check is done before the
    /// native call.
    /// </summary>
    internal static RbfxApiResult SoundSource3DSetRolloffFactor(ulong componentHandle, float rolloffFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_set_rolloff_factor(componentHandle, rolloffFactor);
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
    /// Reads back the rolloff factor written by SoundSource3DSetRolloffFactor, presetting it to 0f
    /// for the catch paths.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetRolloffFactor(ulong componentHandle, out float outRolloffFactor)
    {
        outRolloffFactor = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_rolloff_factor(componentHandle, out outRolloffFactor);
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
    /// Makes a status-only rolloff read with a zero output address, so no float is written back.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetRolloffFactorNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_rolloff_factor(componentHandle, nint.Zero);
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
    /// Only reads attenuation, which is produced by the native side. The value is preset to 0f so
    /// that it is defined if the call cannot be made.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetAttenuation(ulong componentHandle, out float outAttenuation)
    {
        outAttenuation = 0f;
        try
        {
            interopError_ = string.Empty;
            // Whether this value is current depends on the native component's state at call time.
            // The wrapper does no caching and reads it fresh on every call.
            return (RbfxApiResult)rbfx_sound_source_3d_get_attenuation(componentHandle, out outAttenuation);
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
    /// Sends the inner angle as a raw float. No unit conversion or comparison with the outer angle
    /// happens here.
    /// </summary>
    internal static RbfxApiResult SoundSource3DSetInnerAngle(ulong componentHandle, float innerAngle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_set_inner_angle(componentHandle, innerAngle);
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
    /// Reads the inner angle in the same units that SoundSource3DSetInnerAngle accepts, with 0f on
    /// the catch paths.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetInnerAngle(ulong componentHandle, out float outInnerAngle)
    {
        outInnerAngle = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_inner_angle(componentHandle, out outInnerAngle);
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
    /// Makes a status-only inner-angle read using nint.Zero for the output address.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetInnerAngleNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_inner_angle(componentHandle, nint.Zero);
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
    /// Sends the outer angle unchanged, independent of the inner angle, so their relative order is
    /// not enforced in managed code.
    /// </summary>
    internal static RbfxApiResult SoundSource3DSetOuterAngle(ulong componentHandle, float outerAngle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_set_outer_angle(componentHandle, outerAngle);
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
    /// Reads the outer angle, which is preset to 0f and returned alongside whatever status the
    /// native call reports.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetOuterAngle(ulong componentHandle, out float outOuterAngle)
    {
        outOuterAngle = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_outer_angle(componentHandle, out outOuterAngle);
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
    /// Makes a status-only outer-angle read through the nint declaration of the same entry point.
    /// </summary>
    internal static RbfxApiResult SoundSource3DGetOuterAngleNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_3d_get_outer_angle(componentHandle, nint.Zero);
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
    /// Attaches a zone to the node and returns its handle. That handle is the zoneHandle taken by
    /// every Zone method below.
    /// </summary>
    internal static RbfxApiResult ZoneAttach(ulong nodeHandle, out ulong outZoneHandle)
    {
        // A handle of 0 is left in place if the native function cannot be loaded, which matches
        // the value seen on a NotImplemented result.
        outZoneHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_zone(nodeHandle, out outZoneHandle);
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
    /// Unlike the sound-source NullOut methods, this one calls a separately named _raw entry point
    /// rather than an overload of the same name. If only one of the two symbols is exported, only
    /// one of ZoneAttach and ZoneAttachNullOut can succeed.
    /// </summary>
    internal static RbfxApiResult ZoneAttachNullOut(ulong nodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_zone_raw(nodeHandle, nint.Zero);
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
    /// Passes the ambient colour as an RbfxVector4 value. Its component order and range are
    /// whatever RbfxVector4 and the native side define.
    /// </summary>
    internal static RbfxApiResult ZoneSetAmbientColor(ulong zoneHandle, RbfxVector4 color)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_ambient_color(zoneHandle, color);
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
    /// Reads the ambient colour into outColor, which starts as default with all components zero
    /// until the native call writes it.
    /// </summary>
    internal static RbfxApiResult ZoneGetAmbientColor(ulong zoneHandle, out RbfxVector4 outColor)
    {
        outColor = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_ambient_color(zoneHandle, out outColor);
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
    /// Calls the _raw ambient-colour entry point with a zero output address. This is a different
    /// symbol from the one ZoneGetAmbientColor uses.
    /// </summary>
    internal static RbfxApiResult ZoneGetAmbientColorNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_ambient_color_raw(zoneHandle, nint.Zero);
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
    /// Sets the fog colour using the same RbfxVector4 layout as ZoneSetAmbientColor, with no
    /// managed-side validation.
    /// </summary>
    internal static RbfxApiResult ZoneSetFogColor(ulong zoneHandle, RbfxVector4 color)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_fog_color(zoneHandle, color);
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
    /// Reads the fog colour. outColor is default on the catch paths and otherwise holds whatever
    /// the native call wrote.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogColor(ulong zoneHandle, out RbfxVector4 outColor)
    {
        outColor = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_color(zoneHandle, out outColor);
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
    /// Makes a status-only fog-colour read through the separate _raw entry point.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogColorNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_color_raw(zoneHandle, nint.Zero);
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
    /// min and max are forwarded in that order without checking that each min component is at most
    /// the matching max component. A reversed box reaches the native side as given.
    /// </summary>
    internal static RbfxApiResult ZoneSetBoundingBox(ulong zoneHandle, RbfxVector3 min, RbfxVector3 max)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_bounding_box(zoneHandle, min, max);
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
    /// The fog start is set independently of the fog end. This wrapper does not enforce that start
    /// comes before end.
    /// </summary>
    internal static RbfxApiResult ZoneSetFogStart(ulong zoneHandle, float start)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_fog_start(zoneHandle, start);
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
    /// Reads the fog start, preset to 0f so the value is defined when NotImplemented is returned.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogStart(ulong zoneHandle, out float outStart)
    {
        outStart = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_start(zoneHandle, out outStart);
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
    /// Makes a status-only fog-start read via the _raw symbol with nint.Zero.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogStartNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_start_raw(zoneHandle, nint.Zero);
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
    /// The fog end is set on its own, so start and end may be set in either order.
    /// </summary>
    internal static RbfxApiResult ZoneSetFogEnd(ulong zoneHandle, float end)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_fog_end(zoneHandle, end);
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
    /// Reads the fog end, and the returned status must be checked before using outEnd.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogEnd(ulong zoneHandle, out float outEnd)
    {
        outEnd = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_end(zoneHandle, out outEnd);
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
    /// Makes a status-only fog-end read through the separately named _raw entry point.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogEndNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_end_raw(zoneHandle, nint.Zero);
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
    /// Forwards the fog height unchanged to the native zone.
    /// </summary>
    internal static RbfxApiResult ZoneSetFogHeight(ulong zoneHandle, float height)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_fog_height(zoneHandle, height);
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
    /// Reads the fog height, with 0f left in outHeight if the native call cannot be made.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogHeight(ulong zoneHandle, out float outHeight)
    {
        outHeight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_height(zoneHandle, out outHeight);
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
    /// Makes a status-only fog-height read with a zero output address using the _raw symbol.
    /// </summary>
    internal static RbfxApiResult ZoneGetFogHeightNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_fog_height_raw(zoneHandle, nint.Zero);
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
    /// Priority is a plain int passed through without limits, so negative values reach the native
    /// side unchanged.
    /// </summary>
    internal static RbfxApiResult ZoneSetPriority(ulong zoneHandle, int priority)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_priority(zoneHandle, priority);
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
    /// Reads the priority as an int. It is preset to 0, which is indistinguishable from a real
    /// priority of 0 unless the status is checked.
    /// </summary>
    internal static RbfxApiResult ZoneGetPriority(ulong zoneHandle, out int outPriority)
    {
        outPriority = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_priority(zoneHandle, out outPriority);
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
    /// Makes a status-only priority read through the _raw entry point with nint.Zero.
    /// </summary>
    internal static RbfxApiResult ZoneGetPriorityNullOut(ulong zoneHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_get_priority_raw(zoneHandle, nint.Zero);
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
    /// Forwards the fog height scale without a range check. Like the other setters here, the
    /// outcome is reported only through the returned status and interopError_.
    /// </summary>
    internal static RbfxApiResult ZoneSetFogHeightScale(ulong zoneHandle, float scale)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_zone_set_fog_height_scale(zoneHandle, scale);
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
