/*
 * Wraps native rigid-body and sound-source entry points as methods that return RbfxApiResult,
 * turning a missing native library or a missing export into RbfxApiResult.NotImplemented instead
 * of an exception. Every method first clears the shared interopError_ field, then stores the
 * loader's message there when it catches one, so the field only ever describes the most recent
 * call. Most getters come in pairs: one fills a C# out parameter that is zeroed before the call,
 * and one writes through a raw IntPtr that the caller points at writable memory. Sound work starts
 * with NodeAttachSoundSource, whose component handle the SoundSource methods then take.
 */
using System;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Reads the angular rest threshold into a managed float. The returned code, not the float,
    /// tells whether the engine supplied the value, because a zero can also mean the native call
    /// never ran.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularRestThreshold(ulong rigidBodyHandle, out float threshold)
    {
        // Assigned before the try because the catch paths return without touching it. With the
        // library absent, the caller gets NotImplemented and a threshold of 0.
        threshold = 0f;
        try
        {
            // Cleared before calling native code, so a message left by an earlier failed call is
            // not mistaken for this call's error. Read interopError_ right after the call being
            // examined, because the next call overwrites it.
            interopError_ = string.Empty;
            // The native integer result is cast straight to RbfxApiResult. A code with no matching
            // enum member keeps its numeric value, so compare against specific members rather than
            // assuming the set is closed.
            return (RbfxApiResult)rbfx_rigidbody_get_angular_rest_threshold(rigidBodyHandle, out threshold);
        }
        catch (DllNotFoundException ex)
        {
            // DllNotFoundException means the runtime could not load the native library at all. The
            // message is kept for diagnostics, and the failure becomes a returned NotImplemented
            // instead of propagating.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // EntryPointNotFoundException means the library loaded but does not export this
            // function, and it is reported the same way. Only these two exception types are
            // caught, so any other exception from the call reaches the caller.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same native query, but the result is written through a pointer the caller supplies, for
    /// example unmanaged memory sized for one float. Nothing is pre-written here, so the buffer
    /// keeps its old contents whenever the result is not a success.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularRestThresholdRaw(ulong rigidBodyHandle, IntPtr outThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            // Binds to the IntPtr overload of the same entry point, so the address is handed over
            // unchanged. The caller must keep that memory valid, and pinned if it is managed,
            // until this returns.
            return (RbfxApiResult)rbfx_rigidbody_get_angular_rest_threshold(rigidBodyHandle, outThreshold);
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
    /// Sends the vector by value. Any validation of the override, such as rejecting non-finite
    /// components, is up to the engine and shows only in the returned code.
    /// </summary>
    internal static RbfxApiResult RigidBodySetGravityOverride(ulong rigidBodyHandle, RbfxVector3 gravityOverride)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_gravity_override(rigidBodyHandle, gravityOverride);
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
    /// default is the all-zero vector, so a failed load reads back as (0, 0, 0). That cannot be
    /// told apart from a real zero-gravity override without checking the result.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetGravityOverride(ulong rigidBodyHandle, out RbfxVector3 gravityOverride)
    {
        gravityOverride = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_gravity_override(rigidBodyHandle, out gravityOverride);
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
    /// The pointed-to memory must hold one RbfxVector3 in the layout the native side writes.
    /// Passing a float-sized buffer here would let the engine write past its end.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetGravityOverrideRaw(ulong rigidBodyHandle, IntPtr outGravityOverride)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_gravity_override(rigidBodyHandle, outGravityOverride);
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
    /// Forwards the rolling friction coefficient unchanged. No clamping or sign check happens on
    /// the managed side, so a negative value reaches the engine as given.
    /// </summary>
    internal static RbfxApiResult RigidBodySetRollingFriction(ulong rigidBodyHandle, float rollingFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_rolling_friction(rigidBodyHandle, rollingFriction);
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
    /// Example: if the native library is missing, this returns NotImplemented, leaves
    /// rollingFriction at 0 and puts the loader's message in interopError_. After a successful
    /// call, interopError_ stays cleared.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetRollingFriction(ulong rigidBodyHandle, out float rollingFriction)
    {
        rollingFriction = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_rolling_friction(rigidBodyHandle, out rollingFriction);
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
    /// Raw counterpart of RigidBodyGetRollingFriction. The target must be a single float slot.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetRollingFrictionRaw(ulong rigidBodyHandle, IntPtr outRollingFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_rolling_friction(rigidBodyHandle, outRollingFriction);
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
    /// Takes per-axis friction factors as one vector and passes it by value in a single native
    /// call, so all three axes are set together.
    /// </summary>
    internal static RbfxApiResult RigidBodySetAnisotropicFriction(ulong rigidBodyHandle, RbfxVector3 anisotropicFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_anisotropic_friction(rigidBodyHandle, anisotropicFriction);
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
    /// Zero-initialised for the same reason as the gravity getter: on NotImplemented every axis
    /// reads 0.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAnisotropicFriction(ulong rigidBodyHandle, out RbfxVector3 anisotropicFriction)
    {
        anisotropicFriction = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_anisotropic_friction(rigidBodyHandle, out anisotropicFriction);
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
    /// Writes one RbfxVector3 through the pointer. Only the returned code shows whether the write
    /// happened.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAnisotropicFrictionRaw(ulong rigidBodyHandle, IntPtr outAnisotropicFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_anisotropic_friction(rigidBodyHandle, outAnisotropicFriction);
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
    /// Forwards the contact processing threshold without any managed-side range check.
    /// </summary>
    internal static RbfxApiResult RigidBodySetContactProcessingThreshold(ulong rigidBodyHandle, float contactProcessingThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_contact_processing_threshold(rigidBodyHandle, contactProcessingThreshold);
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
    /// Returns 0 when the entry point is missing, so check the code before treating 0 as the
    /// engine's setting.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactProcessingThreshold(ulong rigidBodyHandle, out float contactProcessingThreshold)
    {
        contactProcessingThreshold = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_processing_threshold(rigidBodyHandle, out contactProcessingThreshold);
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
    /// Pointer variant. The caller allocates and frees the float-sized target.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactProcessingThresholdRaw(ulong rigidBodyHandle, IntPtr outContactProcessingThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_processing_threshold(rigidBodyHandle, outContactProcessingThreshold);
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
    /// Sets the continuous-collision radius. The value is passed through unchanged, and the
    /// engine's acceptance shows only in the result.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCcdRadius(ulong rigidBodyHandle, float ccdRadius)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_ccd_radius(rigidBodyHandle, ccdRadius);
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
    /// Pre-zeroed so every return path leaves ccdRadius defined, including the two catch paths.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdRadius(ulong rigidBodyHandle, out float ccdRadius)
    {
        ccdRadius = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_radius(rigidBodyHandle, out ccdRadius);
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
    /// Raw counterpart of RigidBodyGetCcdRadius. It writes one float.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdRadiusRaw(ulong rigidBodyHandle, IntPtr outCcdRadius)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_radius(rigidBodyHandle, outCcdRadius);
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
    /// Sets the motion threshold used for continuous collision. Like the other setters, it clears
    /// interopError_ on entry and fills it only on a load failure.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCcdMotionThreshold(ulong rigidBodyHandle, float ccdMotionThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_ccd_motion_threshold(rigidBodyHandle, ccdMotionThreshold);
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
    /// A result of NotImplemented with ccdMotionThreshold 0 means the native function could not be
    /// reached, not that the threshold is zero.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdMotionThreshold(ulong rigidBodyHandle, out float ccdMotionThreshold)
    {
        ccdMotionThreshold = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_motion_threshold(rigidBodyHandle, out ccdMotionThreshold);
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
    /// Pointer variant of the motion-threshold getter. The target must be float-sized.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdMotionThresholdRaw(ulong rigidBodyHandle, IntPtr outCcdMotionThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_motion_threshold(rigidBodyHandle, outCcdMotionThreshold);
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
    /// The mode is a plain int forwarded as is. Which values mean something is defined by the
    /// engine, and no enum or range check stands between the caller and the native call.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCcdEnabledMode(ulong rigidBodyHandle, int ccdEnabledMode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_ccd_enabled_mode(rigidBodyHandle, ccdEnabledMode);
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
    /// Pre-set to 0, so a failed load and a real mode value of 0 look the same unless the result
    /// code is checked.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdEnabledMode(ulong rigidBodyHandle, out int ccdEnabledMode)
    {
        ccdEnabledMode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_enabled_mode(rigidBodyHandle, out ccdEnabledMode);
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
    /// Writes an int-sized mode value through the pointer.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdEnabledModeRaw(ulong rigidBodyHandle, IntPtr outCcdEnabledMode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_enabled_mode(rigidBodyHandle, outCcdEnabledMode);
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
    /// Forwards the reason code unchanged. Pair it with RigidBodyGetCcdEnabledReasonCode to read
    /// back what the engine stored.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCcdEnabledReasonCode(ulong rigidBodyHandle, int ccdEnabledReasonCode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_ccd_enabled_reason_code(rigidBodyHandle, ccdEnabledReasonCode);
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
    /// Zeroed before the call, like the other int getters.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdEnabledReasonCode(ulong rigidBodyHandle, out int ccdEnabledReasonCode)
    {
        ccdEnabledReasonCode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_enabled_reason_code(rigidBodyHandle, out ccdEnabledReasonCode);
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
    /// Pointer variant. The target must hold one int.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCcdEnabledReasonCodeRaw(ulong rigidBodyHandle, IntPtr outCcdEnabledReasonCode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_ccd_enabled_reason_code(rigidBodyHandle, outCcdEnabledReasonCode);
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
    /// Sets the spinning friction coefficient, passed through without managed-side validation.
    /// </summary>
    internal static RbfxApiResult RigidBodySetSpinningFriction(ulong rigidBodyHandle, float spinningFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_spinning_friction(rigidBodyHandle, spinningFriction);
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
    /// On NotImplemented, spinningFriction is 0 and interopError_ carries the loader message.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSpinningFriction(ulong rigidBodyHandle, out float spinningFriction)
    {
        spinningFriction = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_spinning_friction(rigidBodyHandle, out spinningFriction);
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
    /// Raw counterpart of RigidBodyGetSpinningFriction. It writes one float.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSpinningFrictionRaw(ulong rigidBodyHandle, IntPtr outSpinningFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_spinning_friction(rigidBodyHandle, outSpinningFriction);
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
    /// Sets contact stiffness. Stiffness and damping are set through separate calls here, so
    /// changing both takes two calls, each with its own result code to check.
    /// </summary>
    internal static RbfxApiResult RigidBodySetContactStiffness(ulong rigidBodyHandle, float contactStiffness)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_contact_stiffness(rigidBodyHandle, contactStiffness);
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
    /// Pre-zeroed for the catch paths, like every out-parameter getter here.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactStiffness(ulong rigidBodyHandle, out float contactStiffness)
    {
        contactStiffness = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_stiffness(rigidBodyHandle, out contactStiffness);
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
    /// Pointer variant of the stiffness getter, writing a single float.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactStiffnessRaw(ulong rigidBodyHandle, IntPtr outContactStiffness)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_stiffness(rigidBodyHandle, outContactStiffness);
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
    /// Sets contact damping. As with stiffness, the value is forwarded unchanged and its acceptance
    /// is reported only through the returned code.
    /// </summary>
    internal static RbfxApiResult RigidBodySetContactDamping(ulong rigidBodyHandle, float contactDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_contact_damping(rigidBodyHandle, contactDamping);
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
    /// Returns 0 alongside NotImplemented when the native function is unavailable.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactDamping(ulong rigidBodyHandle, out float contactDamping)
    {
        contactDamping = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_damping(rigidBodyHandle, out contactDamping);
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
    /// Raw counterpart of RigidBodyGetContactDamping, writing one float.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactDampingRaw(ulong rigidBodyHandle, IntPtr outContactDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_damping(rigidBodyHandle, outContactDamping);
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
    /// Sets the deactivation time, the idle duration the engine uses for sleeping. The value
    /// crosses to native code unchanged.
    /// </summary>
    internal static RbfxApiResult RigidBodySetDeactivationTime(ulong rigidBodyHandle, float deactivationTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_deactivation_time(rigidBodyHandle, deactivationTime);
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
    /// Zeroed first, so a load failure reports a deactivation time of 0.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetDeactivationTime(ulong rigidBodyHandle, out float deactivationTime)
    {
        deactivationTime = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_deactivation_time(rigidBodyHandle, out deactivationTime);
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
    /// Pointer variant. The caller supplies a float-sized target.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetDeactivationTimeRaw(ulong rigidBodyHandle, IntPtr outDeactivationTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_deactivation_time(rigidBodyHandle, outDeactivationTime);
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
    /// Fetches both transition counters in one native call rather than two, so each pair of values
    /// comes from the same read.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSleepTransitionDiagnostics(ulong rigidBodyHandle, out int sleepTransitionCount, out int wakeTransitionCount)
    {
        // Both counters are zeroed before the try so each out parameter is defined on every return
        // path. A failed load reports 0 sleeps and 0 wakes.
        sleepTransitionCount = 0;
        wakeTransitionCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_sleep_transition_diagnostics(rigidBodyHandle, out sleepTransitionCount, out wakeTransitionCount);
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
    /// Takes two separate pointers, each of which must address its own int-sized slot. Passing the
    /// same address for both would leave only one of the counts in it.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSleepTransitionDiagnosticsRaw(ulong rigidBodyHandle, IntPtr outSleepTransitionCount, IntPtr outWakeTransitionCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_sleep_transition_diagnostics(rigidBodyHandle, outSleepTransitionCount, outWakeTransitionCount);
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
    /// Returns the codes recorded for the most recent sleep and wake transitions in one call. The
    /// numeric meaning of each code comes from the engine.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastSleepTransitionReason(ulong rigidBodyHandle, out int lastSleepReasonCode, out int lastWakeReasonCode)
    {
        // Both codes start at 0 so the catch paths still return defined values. Check the result
        // before treating 0 as a recorded reason.
        lastSleepReasonCode = 0;
        lastWakeReasonCode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_sleep_transition_reason(rigidBodyHandle, out lastSleepReasonCode, out lastWakeReasonCode);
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
    /// Raw form of RigidBodyGetLastSleepTransitionReason. Each pointer targets one int.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastSleepTransitionReasonRaw(ulong rigidBodyHandle, IntPtr outLastSleepReasonCode, IntPtr outLastWakeReasonCode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_sleep_transition_reason(rigidBodyHandle, outLastSleepReasonCode, outLastWakeReasonCode);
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
    /// Takes only the handle and returns only a code. Its effect shows through later calls to
    /// RigidBodyGetSleepTransitionDiagnostics.
    /// </summary>
    internal static RbfxApiResult RigidBodyResetSleepTransitionDiagnostics(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_reset_sleep_transition_diagnostics(rigidBodyHandle);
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
    /// Counterpart reset for the last sleep and wake reason codes, whose effect shows through
    /// RigidBodyGetLastSleepTransitionReason.
    /// </summary>
    internal static RbfxApiResult RigidBodyResetLastSleepTransitionReason(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_reset_last_sleep_transition_reason(rigidBodyHandle);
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
    /// Creates a sound-source component on the node and returns its handle through componentHandle.
    /// That handle is what SoundSourcePlaySound, SoundSourceStop and the gain and time methods
    /// take.
    /// </summary>
    internal static RbfxApiResult NodeAttachSoundSource(ulong nodeHandle, out ulong componentHandle)
    {
        // Set to 0 before the call, so a missing library or export yields a component handle of 0
        // together with NotImplemented.
        componentHandle = 0u;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_sound_source(nodeHandle, out componentHandle);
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
    /// Passes the managed path string to the native call, where the string is marshalled as the
    /// native declaration specifies. No existence or format check happens on the managed side.
    /// </summary>
    internal static RbfxApiResult SoundSourcePlaySound(ulong componentHandle, string soundPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_play_sound(componentHandle, soundPath);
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
    /// Stops playback on the given component. Like every method here, it reports a missing library
    /// as NotImplemented rather than throwing.
    /// </summary>
    internal static RbfxApiResult SoundSourceStop(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_stop(componentHandle);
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
    /// Forwards the gain value unchanged. No clamping is done here, so out-of-range values reach
    /// the engine as given.
    /// </summary>
    internal static RbfxApiResult SoundSourceSetGain(ulong componentHandle, float gain)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_set_gain(componentHandle, gain);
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
    /// Pre-zeroed, so on NotImplemented outGain reads 0, which looks like silence. Check the result
    /// before using it.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetGain(ulong componentHandle, out float outGain)
    {
        outGain = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_gain(componentHandle, out outGain);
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
    /// Calls the gain getter with no output location, so the returned code is the only result the
    /// caller gets.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetGainNullOut(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            // IntPtr.Zero is a null pointer that binds to the IntPtr overload of the gain entry
            // point. What the engine returns for a null output is decided entirely on the native
            // side.
            return (RbfxApiResult)rbfx_sound_source_get_gain(componentHandle, IntPtr.Zero);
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
    /// Reads the playback time position of the component. It is zeroed first, so a failed load
    /// reports a position of 0 together with NotImplemented.
    /// </summary>
    internal static RbfxApiResult SoundSourceGetTimePosition(ulong componentHandle, out float outTimePosition)
    {
        outTimePosition = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_sound_source_get_time_position(componentHandle, out outTimePosition);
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
