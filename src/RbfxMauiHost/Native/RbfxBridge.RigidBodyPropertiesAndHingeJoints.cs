/*
 * Exposes rigid-body and hinge-joint operations of the native physics library to managed code, and
 * every method follows the same steps: clear the shared interopError_ text, call the native
 * function, and cast its integer status to RbfxApiResult. If the native library cannot be loaded
 * or the entry point is missing, the exception message goes into interopError_. The method then
 * returns RbfxApiResult.NotImplemented, or a zero-filled default for the two methods that return
 * data directly. Most getters come in pairs: an out form that hands back managed values with a
 * known fallback, and a Raw form that passes a caller-owned address for the native side to write
 * into. interopError_ is one static slot that every call overwrites, so it describes only the most
 * recent call and must be read right after that call.
 */
using System;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Raw form of the linear-velocity getter. outVelocity is passed through unchanged as the
    /// address the native side writes to. This wrapper neither allocates nor checks that memory. On
    /// the NotImplemented path the native function never runs, so nothing is written there.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearVelocityRaw2(UInt64 rigidBodyHandle, nint outVelocity)
    {
        try
        {
            // Cleared first so that a call which reaches the library leaves no stale message from
            // an earlier call. A non-Ok native status still leaves this empty, so callers must
            // check the returned code and not only the text.
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_velocity(rigidBodyHandle, outVelocity);
        }
        catch (DllNotFoundException ex)
        {
            // Only these two exception types become a result. Any other exception from the call
            // propagates to the caller, and interopError_ stays empty because it was cleared
            // above.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The vector is forwarded by value with no range or unit handling, so whatever the caller
    /// supplies reaches the engine unchanged.
    /// </summary>
    internal static RbfxApiResult RigidBodySetAngularVelocity2(UInt64 rigidBodyHandle, RbfxVector3 angularVelocity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_angular_velocity(rigidBodyHandle, angularVelocity);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Out form of the angular-velocity getter. The caller gets a managed RbfxVector3 and needs no
    /// memory of its own.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularVelocity2(UInt64 rigidBodyHandle, out RbfxVector3 angularVelocity)
    {
        // Set before the try because the catch paths return without the native call having written
        // anything, and C# requires the out value to be assigned on every path. A NotImplemented
        // result therefore comes with a zero vector.
        angularVelocity = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_velocity(rigidBodyHandle, out angularVelocity);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Calls the nint overload of rbfx_rigidbody_get_angular_velocity, the same name the out form
    /// above uses. Both forms reach the native getter, but here the caller owns and sizes the
    /// target memory.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularVelocityRaw2(UInt64 rigidBodyHandle, nint outAngularVelocity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_velocity(rigidBodyHandle, outAngularVelocity);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the damping value untouched. This wrapper does not check for negative or large
    /// values.
    /// </summary>
    internal static RbfxApiResult RigidBodySetLinearDamping2(UInt64 rigidBodyHandle, float linearDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_linear_damping(rigidBodyHandle, linearDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The fallback 0.0f cannot be told apart from a real zero damping value. A zero is only
    /// meaningful when the returned code reports success.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearDamping2(UInt64 rigidBodyHandle, out float linearDamping)
    {
        linearDamping = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_damping(rigidBodyHandle, out linearDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw linear-damping getter. outLinearDamping must address storage for the value the native
    /// side writes, and it is passed to the nint overload without any check.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearDampingRaw2(UInt64 rigidBodyHandle, nint outLinearDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_damping(rigidBodyHandle, outLinearDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Angular counterpart of RigidBodySetLinearDamping2. The float goes to the native setter
    /// unchanged.
    /// </summary>
    internal static RbfxApiResult RigidBodySetAngularDamping2(UInt64 rigidBodyHandle, float angularDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_angular_damping(rigidBodyHandle, angularDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// On failure angularDamping stays 0.0f, which looks like a real reading of zero. Check the
    /// result before trusting it.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularDamping2(UInt64 rigidBodyHandle, out float angularDamping)
    {
        angularDamping = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_damping(rigidBodyHandle, out angularDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw angular-damping getter with the same contract as the other Raw forms: the
    /// caller-supplied address is passed through unchecked.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularDampingRaw2(UInt64 rigidBodyHandle, nint outAngularDamping)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_damping(rigidBodyHandle, outAngularDamping);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Managed bool setter for the kinematic flag. The flag is turned into an integer before it
    /// crosses to native code.
    /// </summary>
    internal static RbfxApiResult RigidBodySetKinematic2(UInt64 rigidBodyHandle, bool isKinematic)
    {
        try
        {
            interopError_ = string.Empty;
            // The native side takes an integer flag, so true maps to 1 and false to 0. The engine
            // never sees any other value from this method.
            return (RbfxApiResult)rbfx_rigidbody_set_kinematic(rigidBodyHandle, isKinematic ? 1 : 0);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Bool form of the kinematic getter. It converts the native integer flag itself, so callers
    /// never handle the raw value.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetKinematic2(UInt64 rigidBodyHandle, out bool isKinematic)
    {
        isKinematic = false;
        try
        {
            interopError_ = string.Empty;
            // The native flag lands in the local raw first because the out parameter is a bool,
            // while the native side writes an integer flag.
            var r = rbfx_rigidbody_get_kinematic(rigidBodyHandle, out var raw);
            // Any nonzero value counts as true; for example, a raw value of 2 gives true and 0
            // gives false. The assignment happens whatever the status, so read isKinematic only
            // when the returned code is Ok.
            isKinematic = raw != 0;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw kinematic getter. The address receives the native flag before the nonzero-to-bool step
    /// that RigidBodyGetKinematic2 applies, so the caller must do that test itself.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetKinematicRaw2(UInt64 rigidBodyHandle, nint outIsKinematic)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_kinematic(rigidBodyHandle, outIsKinematic);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Out form of the position getter. A NotImplemented result leaves position as the zero vector,
    /// which is also a valid location, so the status decides whether it is real.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetPosition(UInt64 rigidBodyHandle, out RbfxVector3 position)
    {
        position = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_position(rigidBodyHandle, out position);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The fallback count of 0 makes a missing library look like a body with no constraints unless
    /// the returned code is checked.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetConstraintCount(UInt64 bodyHandle, out int count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_constraint_count(bodyHandle, out count);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Queries one constraint of the body by slot number and passes slot to the native side
    /// unchecked. The fallback -1 cannot be confused with index 0 when the library is missing.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetConstraintIndexInWorldBySlot(UInt64 bodyHandle, int slot, out int worldIndex)
    {
        worldIndex = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_constraint_index_in_world_by_slot(bodyHandle, slot, out worldIndex);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Writes the handle of the other body in the constraint at this slot. On the NotImplemented
    /// path the handle stays 0.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetConstraintOtherBodyHandleBySlot(UInt64 bodyHandle, int slot, out UInt64 otherBodyHandle)
    {
        otherBodyHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_constraint_other_body_handle_by_slot(bodyHandle, slot, out otherBodyHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The type is returned as a raw integer code that this class does not interpret. The fallback
    /// -1 marks a call that never reached the library.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetConstraintTypeBySlot(UInt64 bodyHandle, int slot, out int type)
    {
        type = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_constraint_type_by_slot(bodyHandle, slot, out type);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The enabled state comes back as an int, not a bool. The fallback -1 lets a caller tell an
    /// unanswered call apart from a 0 written by the native side.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetConstraintEnabledBySlot(UInt64 bodyHandle, int slot, out int enabled)
    {
        enabled = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_constraint_enabled_by_slot(bodyHandle, slot, out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Creates a hinge between two bodies. The handle written to jointHandle is the value the other
    /// Joint methods here take. On failure it stays 0, so check the result before storing it.
    /// </summary>
    internal static RbfxApiResult JointCreateHinge(UInt64 bodyAHandle, UInt64 bodyBHandle, out UInt64 jointHandle)
    {
        jointHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_create_hinge(bodyAHandle, bodyBHandle, out jointHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Nothing is cleared on the managed side. A caller holding jointHandle still has the same
    /// number after this returns, whatever the status.
    /// </summary>
    internal static RbfxApiResult JointDestroy(UInt64 jointHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_destroy(jointHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Unlike the bool setters in this class, which map to 1 or 0, this takes an int and forwards
    /// it as is. The caller chooses the exact value the native side receives.
    /// </summary>
    internal static RbfxApiResult JointSetEnabled(UInt64 jointHandle, int enabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_set_enabled(jointHandle, enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// No bool conversion is applied. enabled holds the native integer, or -1 when the library or
    /// entry point is missing.
    /// </summary>
    internal static RbfxApiResult JointGetEnabled(UInt64 jointHandle, out int enabled)
    {
        enabled = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_enabled(jointHandle, out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Calls rbfx_joint_get_enabled_raw, a separate native declaration from the one JointGetEnabled
    /// uses. Each binding is resolved on its own first call, so each reports entry-point errors
    /// independently.
    /// </summary>
    internal static RbfxApiResult JointGetEnabledRaw(UInt64 jointHandle, nint outEnabled)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_enabled_raw(jointHandle, outEnabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// disableCollision is an int forwarded unchanged. No mapping to 1 or 0 is done here.
    /// </summary>
    internal static RbfxApiResult JointSetDisableCollision(UInt64 jointHandle, int disableCollision)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_set_disable_collision(jointHandle, disableCollision);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Fallback -1 on the NotImplemented path, which keeps it distinct from a 0 returned by the
    /// library.
    /// </summary>
    internal static RbfxApiResult JointGetDisableCollision(UInt64 jointHandle, out int disableCollision)
    {
        disableCollision = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_disable_collision(jointHandle, out disableCollision);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw variant through rbfx_joint_get_disable_collision_raw. The caller supplies and owns the
    /// memory the native side writes the flag into.
    /// </summary>
    internal static RbfxApiResult JointGetDisableCollisionRaw(UInt64 jointHandle, nint outDisableCollision)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_disable_collision_raw(jointHandle, outDisableCollision);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// desc is passed by readonly reference, so the struct is not copied on the managed side and
    /// this method cannot modify the caller's value. Field checks, if any, are left to the native
    /// side.
    /// </summary>
    internal static RbfxApiResult JointSetHingeLimits(UInt64 jointHandle, in RbfxJointHingeLimitsDesc desc)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_set_hinge_limits(jointHandle, in desc);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// desc is zero-filled before the call, so on the NotImplemented path every limit field reads
    /// as zero and must not be taken as real limits.
    /// </summary>
    internal static RbfxApiResult JointGetHingeLimits(UInt64 jointHandle, out RbfxJointHingeLimitsDesc desc)
    {
        desc = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_limits(jointHandle, out desc);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw hinge-limits getter. outLimits must address storage laid out like
    /// RbfxJointHingeLimitsDesc, because that is what the out form receives from the native side.
    /// </summary>
    internal static RbfxApiResult JointGetHingeLimitsRaw(UInt64 jointHandle, nint outLimits)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_limits_raw(jointHandle, outLimits);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes the motor description by readonly reference, the same way JointSetHingeLimits passes
    /// its struct. The caller's struct is not changed.
    /// </summary>
    internal static RbfxApiResult JointSetHingeMotor(UInt64 jointHandle, in RbfxJointHingeMotorDesc desc)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_set_hinge_motor(jointHandle, in desc);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// On failure desc stays the zero-filled default, so every motor field reads as zero.
    /// </summary>
    internal static RbfxApiResult JointGetHingeMotor(UInt64 jointHandle, out RbfxJointHingeMotorDesc desc)
    {
        desc = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_motor(jointHandle, out desc);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw motor getter. outMotor is handed to rbfx_joint_get_hinge_motor_raw unchecked, and the
    /// caller owns that memory.
    /// </summary>
    internal static RbfxApiResult JointGetHingeMotorRaw(UInt64 jointHandle, nint outMotor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_motor_raw(jointHandle, outMotor);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The angle is passed through with no unit conversion in this method. The fallback 0.0f equals
    /// a real angle of zero, so the status decides.
    /// </summary>
    internal static RbfxApiResult JointGetHingeAngle(UInt64 jointHandle, out float angleDeg)
    {
        angleDeg = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_angle(jointHandle, out angleDeg);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw angle getter through its own native declaration. The caller provides the target address.
    /// </summary>
    internal static RbfxApiResult JointGetHingeAngleRaw(UInt64 jointHandle, nint outAngleDeg)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_joint_get_hinge_angle_raw(jointHandle, outAngleDeg);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw position getter via the nint overload of rbfx_rigidbody_get_position, the same name
    /// RigidBodyGetPosition calls with an out vector.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetPositionRaw(UInt64 rigidBodyHandle, nint outPosition)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_position(rigidBodyHandle, outPosition);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the rotation itself instead of a status code. A non-empty interopError_ after the
    /// call is the only failure signal.
    /// </summary>
    internal static RbfxQuaternion RigidBodyGetRotation(UInt64 rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            // No cast is needed here, because the native function returns RbfxQuaternion directly
            // rather than a status.
            return rbfx_rigidbody_get_rotation(rigidBodyHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            // default gives a quaternion with all fields zero. Callers should check interopError_
            // before using the result as a rotation.
            return default;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return default;
        }
    }

    /// <summary>
    /// The world point is passed as three separate floats and the velocity comes back directly,
    /// with no status code.
    /// </summary>
    internal static RbfxVector3 RigidBodyGetVelocityAtPoint(UInt64 rigidBodyHandle, float worldX, float worldY, float worldZ)
    {
        try
        {
            interopError_ = string.Empty;
            // Any native-side failure other than the two caught exceptions is not reported here,
            // because the native function returns only the vector.
            return rbfx_rigidbody_get_velocity_at_point(rigidBodyHandle, worldX, worldY, worldZ);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            // The zero vector returned on failure looks the same as a point at rest. interopError_
            // is the only way to tell the two apart.
            return default;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return default;
        }
    }

    /// <summary>
    /// Friction setter. The float is forwarded unchanged, with no range check in this wrapper.
    /// </summary>
    internal static RbfxApiResult RigidBodySetFriction(UInt64 rigidBodyHandle, float friction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_friction(rigidBodyHandle, friction);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// friction stays 0 on the NotImplemented path, which is also a real friction value. Check the
    /// result first.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetFriction(UInt64 rigidBodyHandle, out float friction)
    {
        friction = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_friction(rigidBodyHandle, out friction);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw friction getter via the nint overload of rbfx_rigidbody_get_friction. The caller owns
    /// the target memory.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetFrictionRaw(UInt64 rigidBodyHandle, nint outFriction)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_friction(rigidBodyHandle, outFriction);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Restitution is forwarded as given. This method applies no clamping.
    /// </summary>
    internal static RbfxApiResult RigidBodySetRestitution(UInt64 rigidBodyHandle, float restitution)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_restitution(rigidBodyHandle, restitution);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The fallback 0 is indistinguishable from a real restitution of zero unless the status is
    /// checked.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetRestitution(UInt64 rigidBodyHandle, out float restitution)
    {
        restitution = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_restitution(rigidBodyHandle, out restitution);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw restitution getter. The address goes to the native side unchecked.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetRestitutionRaw(UInt64 rigidBodyHandle, nint outRestitution)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_restitution(rigidBodyHandle, outRestitution);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The layer is a UInt32 passed through bit for bit. This wrapper does not interpret individual
    /// bits.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCollisionLayer(UInt64 rigidBodyHandle, UInt32 layer)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_collision_layer(rigidBodyHandle, layer);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// A failed call leaves layer as 0, meaning no bits set.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCollisionLayer(UInt64 rigidBodyHandle, out UInt32 layer)
    {
        layer = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_layer(rigidBodyHandle, out layer);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw layer getter. The caller-supplied address receives the native UInt32-sized result.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCollisionLayerRaw(UInt64 rigidBodyHandle, nint outLayer)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_layer(rigidBodyHandle, outLayer);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The mask is forwarded bit for bit with the same contract as RigidBodySetCollisionLayer.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCollisionMask(UInt64 rigidBodyHandle, UInt32 mask)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_collision_mask(rigidBodyHandle, mask);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Fallback 0, with no mask bits set, when the library or entry point is missing.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCollisionMask(UInt64 rigidBodyHandle, out UInt32 mask)
    {
        mask = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_mask(rigidBodyHandle, out mask);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw mask getter via the nint overload of rbfx_rigidbody_get_collision_mask.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCollisionMaskRaw(UInt64 rigidBodyHandle, nint outMask)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_mask(rigidBodyHandle, outMask);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Gravity flag setter. It uses the same bool handling as RigidBodySetKinematic2.
    /// </summary>
    internal static RbfxApiResult RigidBodySetUseGravity(UInt64 rigidBodyHandle, bool useGravity)
    {
        try
        {
            interopError_ = string.Empty;
            // Maps true to 1 and false to 0, so only these two values reach the native side.
            return (RbfxApiResult)rbfx_rigidbody_set_use_gravity(rigidBodyHandle, useGravity ? 1 : 0);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Bool form of the gravity getter. It follows the same raw-then-convert order as
    /// RigidBodyGetKinematic2.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetUseGravity(UInt64 rigidBodyHandle, out bool useGravity)
    {
        useGravity = false;
        try
        {
            interopError_ = string.Empty;
            var r = rbfx_rigidbody_get_use_gravity(rigidBodyHandle, out var raw);
            // Any nonzero raw value reads as true. The assignment happens before the status is
            // returned, so read useGravity only when the code is Ok.
            useGravity = raw != 0;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw gravity getter. The address receives the unconverted native flag, so the caller must do
    /// the nonzero test that RigidBodyGetUseGravity performs.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetUseGravityRaw(UInt64 rigidBodyHandle, nint outUseGravity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_use_gravity(rigidBodyHandle, outUseGravity);
        }
        catch (DllNotFoundException ex)
        {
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
