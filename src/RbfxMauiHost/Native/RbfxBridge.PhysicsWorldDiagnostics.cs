/*
 * Wraps the engine's native physics entry points in static methods that return a result code, a
 * count or a flag. If the native library or an export is missing, the method records a message and
 * returns a fallback value instead of throwing. Every wrapper clears the shared interopError_
 * string before the native call and overwrites it with the exception message if loading or binding
 * fails, so the string describes only the most recent call. Most readings come in two forms: one
 * with out parameters that are zeroed before the call, and a Raw form that forwards caller-owned
 * pointers to the same native function. The contact-point query pins a managed float array for the
 * length of the call and unpins it afterwards. Only the two loading exceptions are caught, so
 * anything else raised during the call reaches the caller.
 */
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Sets the physics step rate. No range check happens here, so values such as 0 or -60 reach
    /// the engine unchanged, and the returned code is the only feedback the caller gets.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetFps(int targetFps)
    {
        try
        {
            // Clearing the string first means a caller can check interopError_ after a successful
            // call and find it empty, not left over from an earlier failure.
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_fps(targetFps);
        }
        catch (DllNotFoundException ex)
        {
            // DllNotFoundException means the native library could not be loaded at all. The
            // message is kept for later display, and NotImplemented stands in for a result code
            // the engine never produced.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // EntryPointNotFoundException means the library loaded but does not export this
            // function. It is reported exactly like a missing library, so the return value alone
            // cannot tell the two cases apart; only the stored message can.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the step rate back through an out parameter, following the same clear, call and catch
    /// pattern as the setter.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetFps(out int fps)
    {
        // This assignment before the try is what lets the catch blocks return. The compiler
        // requires an out value on every path, and callers receive 0 when the engine was never
        // reached.
        fps = 0;

        try
        {
            interopError_ = string.Empty;
            // The native code is cast straight to RbfxApiResult without checking. Callers should
            // test the result before trusting fps, because 0 is also the value left by a failure.
            return (RbfxApiResult)rbfx_physics_world_get_fps(out fps);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the step-rate read. The caller owns outFps and must point it at writable memory
    /// for one int that stays valid and fixed for the call. Nothing is zeroed here, so a load
    /// failure leaves that memory untouched.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetFpsRaw(nint outFps)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_fps(outFps);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Selects a time-step profile by integer id. What each id means is decided by the engine, and
    /// the id is forwarded without validation.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetTimeStepProfile(int profile)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_time_step_profile(profile);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the active profile id. A value of 0 is both the failure fallback and possibly a real
    /// profile id, so only the returned code tells the two apart.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetTimeStepProfile(out int profile)
    {
        profile = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_time_step_profile(out profile);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer form of the profile read. It has the same contract as the other Raw readers: the
    /// caller provides memory for one int and keeps it valid through the call.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetTimeStepProfileRaw(nint outProfile)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_time_step_profile(outProfile);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the solver iteration count. Zero and negative counts are passed straight through, with
    /// no clamping on this side.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetNumIterations(int numIterations)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_num_iterations(numIterations);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// After a load failure numIterations is 0, which callers should not mistake for a configured
    /// iteration count.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetNumIterations(out int numIterations)
    {
        numIterations = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_num_iterations(out numIterations);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the iteration-count read. The pointer must reference one writable int and is not
    /// checked for null.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetNumIterationsRaw(nint outNumIterations)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_num_iterations(outNumIterations);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The interpolation flag is a plain int forwarded without normalising. Passing 2 sends 2 to
    /// the engine, not 1.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetInterpolation(int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_interpolation(enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the interpolation flag as an int. The value means something only when the result code
    /// reports success, since 0 is also the failure fallback.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetInterpolation(out int enabled)
    {
        enabled = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_interpolation(out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the interpolation read. The caller's pointer receives one int, and on a load
    /// failure nothing is written to it.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetInterpolationRaw(nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_interpolation(outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the split-impulse flag. Like the other setters, it forwards the int unchanged and
    /// reports load problems through interopError_ rather than by throwing.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetSplitImpulse(int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_split_impulse(enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the split-impulse flag back. It starts at 0, so a load failure looks like a disabled
    /// flag unless the result code is checked.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSplitImpulse(out int enabled)
    {
        enabled = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_split_impulse(out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the split-impulse read. The pointed-to int must stay valid and unmoved for the
    /// duration of the native call.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSplitImpulseRaw(nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_split_impulse(outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Unlike its neighbours, this acts on one rigid body named by a 64-bit handle, not on the
    /// world. The handle and the torque vector are passed by value, and a zero or stale handle is
    /// not screened here.
    /// </summary>
    internal static RbfxApiResult RigidBodyApplyTorqueImpulse(ulong rigidBodyHandle, RbfxVector3 torqueImpulse)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_apply_torque_impulse(rigidBodyHandle, torqueImpulse);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Turns world updating on or off with an int flag. Any nonzero value is passed through as
    /// given.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldSetUpdateEnabled(int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_set_update_enabled(enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the update flag. It is zeroed first so that a failed load reports 0 alongside
    /// NotImplemented.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetUpdateEnabled(out int enabled)
    {
        enabled = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_update_enabled(out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the update-flag read. The caller supplies and owns the memory for one int.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetUpdateEnabledRaw(nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_update_enabled(outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Read-only flag reader. No matching setter appears beside it, and it follows the same
    /// zero-then-call pattern as the other readers.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetInternalEdge(out int enabled)
    {
        enabled = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_internal_edge(out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the internal-edge read. The pointer must reference writable memory for one int.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetInternalEdgeRaw(nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_internal_edge(outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reports through an int whether the world is currently simulating. 0 is returned both for
    /// "not simulating" and on a load failure, so check the result code.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetIsSimulating(out int isSimulating)
    {
        isSimulating = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_is_simulating(out isSimulating);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the simulating-state read. The pointer receives one int when the native call
    /// succeeds.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetIsSimulatingRaw(nint outIsSimulating)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_is_simulating(outIsSimulating);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the step rate associated with the current profile, as an int. Its fallback on failure
    /// is 0.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetProfileTargetFps(out int targetFps)
    {
        targetFps = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_profile_target_fps(out targetFps);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the profile step-rate read. The target must be one writable int.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetProfileTargetFpsRaw(nint outTargetFps)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_profile_target_fps(outTargetFps);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Float counterpart of the profile readers. It returns the profile's simulation step length
    /// through an out float that starts at 0.0f.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetProfileTargetSimulationStep(out float targetSimulationStep)
    {
        targetSimulationStep = 0.0f;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_profile_target_simulation_step(out targetSimulationStep);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the step-length read. The pointed-to memory must hold one float (four bytes),
    /// not an int, because the out variant of the same native function writes a float.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetProfileTargetSimulationStepRaw(nint outTargetSimulationStep)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_profile_target_simulation_step(outTargetSimulationStep);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the broadphase type as an int id. This wrapper gives the numbers no meaning; they are
    /// passed back exactly as the engine writes them.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetBroadphaseType(out int broadphaseType)
    {
        broadphaseType = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_broadphase_type(out broadphaseType);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the broadphase read. The caller's pointer receives one int.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetBroadphaseTypeRaw(nint outBroadphaseType)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_broadphase_type(outBroadphaseType);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads whether physics debug drawing is enabled. The flag defaults to 0 on failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetDebugDrawEnabled(out int enabled)
    {
        enabled = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_debug_draw_enabled(out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the debug-draw read. The caller's pointer must stay valid through the call.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetDebugDrawEnabledRaw(nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_debug_draw_enabled(outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns two independent counts of collision-filter overrides, one for layers and one for
    /// masks. Both are zeroed so that a load failure yields 0 and 0.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetCollisionFilterOverrideCounts(
        out int layerOverrideCount,
        out int maskOverrideCount)
    {
        layerOverrideCount = 0;
        maskOverrideCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_collision_filter_override_counts(
                out layerOverrideCount,
                out maskOverrideCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form taking two pointers. Each must reference its own writable int, and neither is
    /// checked for null here.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetCollisionFilterOverrideCountsRaw(
        nint outLayerOverrideCount,
        nint outMaskOverrideCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_collision_filter_override_counts(
                outLayerOverrideCount,
                outMaskOverrideCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns three counts grouped by collision-callback mode. All three start at 0, so a failure
    /// reads as 0/0/0 together with NotImplemented.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetCollisionCallbackModeCounts(
        out int neverCount,
        out int activeCount,
        out int alwaysCount)
    {
        neverCount = 0;
        activeCount = 0;
        alwaysCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_collision_callback_mode_counts(
                out neverCount,
                out activeCount,
                out alwaysCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the callback-mode read. Three separate caller-owned int locations are passed in
    /// the same order as the out variant: never, active, always.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetCollisionCallbackModeCountsRaw(
        nint outNeverCount,
        nint outActiveCount,
        nint outAlwaysCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_collision_callback_mode_counts(
                outNeverCount,
                outActiveCount,
                outAlwaysCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the current time scale as a float. The fallback is 0.0f, so check the result code
    /// before feeding the value back anywhere.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetTimeScaleDiagnostics(out float currentTimeScale)
    {
        currentTimeScale = 0.0f;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_time_scale_diagnostics(out currentTimeScale);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the time-scale read. The pointer must reference one writable float.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetTimeScaleDiagnosticsRaw(nint outCurrentTimeScale)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_time_scale_diagnostics(outCurrentTimeScale);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the throttle flag and the throttle overflow count together in one native call, so
    /// the two values come from the same moment.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetThrottleDiagnostics(
        out int throttleEnabled,
        out int throttleOverflowCount)
    {
        throttleEnabled = 0;
        throttleOverflowCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_throttle_diagnostics(
                out throttleEnabled,
                out throttleOverflowCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the throttle read. The first pointer receives the flag and the second the
    /// overflow count, each one int.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetThrottleDiagnosticsRaw(
        nint outThrottleEnabled,
        nint outThrottleOverflowCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_throttle_diagnostics(
                outThrottleEnabled,
                outThrottleOverflowCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the active manifold count and the contact pair count from one call. Both are 0 when
    /// the library or export is missing.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetContactManifoldDiagnostics(
        out int activeManifoldCount,
        out int contactPairCount)
    {
        activeManifoldCount = 0;
        contactPairCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_contact_manifold_diagnostics(
                out activeManifoldCount,
                out contactPairCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the manifold diagnostics. Two caller-owned int locations are filled in the order
    /// manifolds, then pairs.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetContactManifoldDiagnosticsRaw(
        nint outActiveManifoldCount,
        nint outContactPairCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_contact_manifold_diagnostics(
                outActiveManifoldCount,
                outContactPairCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the current and peak contact-point counts. Both start at 0 before the native call.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetContactPointDiagnostics(
        out int activeContactPointCount,
        out int peakContactPointCount)
    {
        activeContactPointCount = 0;
        peakContactPointCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_contact_point_diagnostics(
                out activeContactPointCount,
                out peakContactPointCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the contact-point diagnostics. The active count goes to the first pointer and
    /// the peak to the second.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetContactPointDiagnosticsRaw(
        nint outActiveContactPointCount,
        nint outPeakContactPointCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_contact_point_diagnostics(
                outActiveContactPointCount,
                outPeakContactPointCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns a bare count instead of a result code. This wrapper uses -1 to mark a load failure,
    /// so it stays distinct from 0 for a world with no manifolds.
    /// </summary>
    internal static int PhysicsWorldGetContactManifoldCount()
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_contact_manifold_count();
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// Fetches one contact pair by position. It returns the two body handles and the pair's contact
    /// count, and reports success as a bool rather than a result code.
    /// </summary>
    internal static bool PhysicsWorldGetContactPairByIndex(
        int index,
        out UInt64 outBodyA,
        out UInt64 outBodyB,
        out int outContactCount)
    {
        // Both body handles start at 0.
        outBodyA = 0UL;
        outBodyB = 0UL;
        // The contact count starts at -1 rather than 0. A call that never reached the engine is
        // then distinguishable from a pair that reports zero contacts.
        outContactCount = -1;

        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_contact_pair_by_index(index, out outBodyA, out outBodyB, out outContactCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            // A load failure returns false, the same answer as a lookup the engine rejects.
            // interopError_ is the way to tell the two apart.
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Raw form of the pair lookup. The two handle pointers must each reference a 64-bit slot, and
    /// the count pointer one int.
    /// </summary>
    internal static bool PhysicsWorldGetContactPairByIndexRaw(
        int index,
        nint outBodyA,
        nint outBodyB,
        nint outContactCount)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_contact_pair_by_index(index, outBodyA, outBodyB, outContactCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies contact points for one shape into a managed array. Points are laid out as consecutive
    /// x, y, z floats, and maxPoints caps how many the engine may write.
    /// </summary>
    internal static int PhysicsWorldQueryContactPointsByShape(
        UInt64 shapeHandle,
        int maxPoints,
        float[] outPointsXyz)
    {
        // A positive maxPoints requires three floats per point. For example, maxPoints 4 needs at
        // least 12 elements, so an 11-element or null array is refused.
        if (maxPoints > 0)
        {
            if (outPointsXyz is null || outPointsXyz.Length < maxPoints * 3)
            {
                // This early -1 returns before interopError_ is cleared. The string still holds
                // whatever the previous call left and says nothing about this rejection.
                return -1;
            }
        }

        // The handle is declared outside the try so the finally block can see it. Its default
        // value reports IsAllocated as false.
        GCHandle pinnedHandle = default;
        try
        {
            interopError_ = string.Empty;
            nint outPtr = IntPtr.Zero;
            // When maxPoints is 0 or negative, nothing is pinned and a null pointer is passed. The
            // array may therefore be null in that case.
            if (maxPoints > 0)
            {
                // Pinning stops the garbage collector from moving the array while native code
                // writes through its raw address.
                pinnedHandle = GCHandle.Alloc(outPointsXyz, GCHandleType.Pinned);
                outPtr = pinnedHandle.AddrOfPinnedObject();
            }

            // The engine's return value is passed through unchanged. -1 is also what this method
            // returns for a bad buffer or a load failure.
            return rbfx_physics_world_query_contact_points_by_shape(shapeHandle, maxPoints, outPtr);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        finally
        {
            if (pinnedHandle.IsAllocated)
            {
                // Freed in finally so the pin is released after success and after the caught load
                // failures alike. The IsAllocated check skips the call when nothing was pinned.
                pinnedHandle.Free();
            }
        }
    }

    /// <summary>
    /// Raw form of the contact-point query. The caller must provide room for maxPoints times three
    /// floats and keep that memory fixed; there is no length check and no pinning here.
    /// </summary>
    internal static int PhysicsWorldQueryContactPointsByShapeRaw(
        UInt64 shapeHandle,
        int maxPoints,
        nint outPointsXyz)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_query_contact_points_by_shape(
                shapeHandle,
                maxPoints,
                outPointsXyz);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// Returns how many rigid bodies are active and how many are sleeping. Both values are zeroed
    /// before the call.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepBodyAggregateDiagnostics(
        out int activeRigidBodyCount,
        out int sleepingRigidBodyCount)
    {
        activeRigidBodyCount = 0;
        sleepingRigidBodyCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_body_aggregate_diagnostics(
                out activeRigidBodyCount,
                out sleepingRigidBodyCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the sleep-body counts. The active count goes to the first pointer and the
    /// sleeping count to the second.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepBodyAggregateDiagnosticsRaw(
        nint outActiveRigidBodyCount,
        nint outSleepingRigidBodyCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_body_aggregate_diagnostics(
                outActiveRigidBodyCount,
                outSleepingRigidBodyCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns running totals of sleep and wake transitions. On a load failure both read 0.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepTransitionAggregateDiagnostics(
        out int totalSleepTransitionCount,
        out int totalWakeTransitionCount)
    {
        totalSleepTransitionCount = 0;
        totalWakeTransitionCount = 0;

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_transition_aggregate_diagnostics(
                out totalSleepTransitionCount,
                out totalWakeTransitionCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw form of the transition totals. The two caller-owned int locations are filled in the
    /// order sleep, then wake.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepTransitionAggregateDiagnosticsRaw(
        nint outTotalSleepTransitionCount,
        nint outTotalWakeTransitionCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_transition_aggregate_diagnostics(
                outTotalSleepTransitionCount,
                outTotalWakeTransitionCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sends a reset request with no arguments. The result code is the only output, and
    /// NotImplemented after a load failure means the engine received no reset.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldResetSleepBodyAggregateDiagnostics()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_reset_sleep_body_aggregate_diagnostics();
        }
        catch (DllNotFoundException ex)
        {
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
