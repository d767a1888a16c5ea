/*
 * Every method here follows one pattern. It clears the shared interopError_ field, calls one
 * native rigid-body entry point, and either casts the integer code to RbfxApiResult or passes a
 * native bool or int straight through. If the library or entry point is missing, it stores the
 * exception message and returns a fallback value. Most getters come in two forms. The typed form
 * converts int flags to bool and packs loose floats into RbfxVector3. The Raw form hands a
 * caller-supplied address to native code unchanged. Because every call overwrites interopError_,
 * the field only describes the most recent wrapper call.
 */
namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    #region RigidBody Contact Event P/Invoke Surface (Decomposed for Strict Binding)

    /// <summary>
    /// The flag is sent to native code as the int 1 or 0, not as a marshaled bool. The returned int
    /// is cast to RbfxApiResult, and a C# enum cast never checks that the value matches a named
    /// member.
    /// </summary>
    internal static RbfxApiResult RigidBodySetTrigger(ulong rigidBodyHandle, bool isTrigger)
    {
        try
        {
            // The field is cleared before the call, so after a normal return it is empty and never
            // still holds the message of an earlier failed call.
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_trigger(rigidBodyHandle, isTrigger ? 1 : 0);
        }
        catch (global::System.DllNotFoundException ex)
        {
            // Only these two exception types are caught. Any other exception from the native call
            // reaches the caller, and interopError_ is already cleared when that happens.
            interopError_ = ex.Message;
            // The same fallback code is used for a missing library and a missing entry point, so
            // only the stored message tells the two apart.
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The flag is read into an int-typed local and mapped so that any nonzero value becomes true.
    /// For example, 1 and 2 both give true and 0 gives false.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetTrigger(ulong rigidBodyHandle, out bool isTrigger)
    {
        // The out value is set first because both catch blocks return without reaching the native
        // call, and C# requires every out parameter to be assigned on every return path. Callers
        // on the fallback path therefore see false.
        isTrigger = false;
        try
        {
            interopError_ = string.Empty;
            var result = (RbfxApiResult)rbfx_rigidbody_get_trigger(rigidBodyHandle, out var marshaledTrigger);
            // The conversion runs before result is returned, whatever code result holds. isTrigger
            // is therefore always assigned on this path, and callers check result to decide
            // whether to use it.
            isTrigger = marshaledTrigger != 0;
            return result;
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address in outIsTrigger goes to native code exactly as given. The caller owns that
    /// memory, keeps it valid for the whole call, and reads it with the same zero-or-nonzero rule
    /// the typed overload uses.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetTriggerRaw(ulong rigidBodyHandle, nint outIsTrigger)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_trigger(rigidBodyHandle, outIsTrigger);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The factor is passed as one RbfxVector3 value. The contact-point and shape-offset calls
    /// further down work with separate float components instead.
    /// </summary>
    internal static RbfxApiResult RigidBodySetLinearFactor(ulong rigidBodyHandle, RbfxVector3 linearFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_linear_factor(rigidBodyHandle, linearFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    internal static RbfxApiResult RigidBodyGetLinearFactor(ulong rigidBodyHandle, out RbfxVector3 linearFactor)
    {
        // On the fallback path this stays default(RbfxVector3). When the native call runs, it
        // writes the value straight through the out parameter, with no conversion step in between.
        linearFactor = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_factor(rigidBodyHandle, out linearFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address must point to storage laid out like RbfxVector3, because the typed overload
    /// receives the same value directly as that type.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearFactorRaw(ulong rigidBodyHandle, nint outLinearFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_factor(rigidBodyHandle, outLinearFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This mirrors the linear-factor setter: the three axes of angularFactor go to native code
    /// together in one struct, and the code comes back cast to RbfxApiResult.
    /// </summary>
    internal static RbfxApiResult RigidBodySetAngularFactor(ulong rigidBodyHandle, RbfxVector3 angularFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_angular_factor(rigidBodyHandle, angularFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    internal static RbfxApiResult RigidBodyGetAngularFactor(ulong rigidBodyHandle, out RbfxVector3 angularFactor)
    {
        // This is the fallback value when the native call never runs. Otherwise the native side
        // overwrites it through the out parameter.
        angularFactor = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_factor(rigidBodyHandle, out angularFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The raw address is forwarded unchanged, so it needs RbfxVector3-sized storage that stays
    /// valid until the call returns.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetAngularFactorRaw(ulong rigidBodyHandle, nint outAngularFactor)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_angular_factor(rigidBodyHandle, outAngularFactor);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The mode is a plain int with no range check or mapping here. Any value reaches native code
    /// unchanged, and the returned code is the only feedback.
    /// </summary>
    internal static RbfxApiResult RigidBodySetCollisionEventMode(ulong rigidBodyHandle, int collisionEventMode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_collision_event_mode(rigidBodyHandle, collisionEventMode);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    internal static RbfxApiResult RigidBodyGetCollisionEventMode(ulong rigidBodyHandle, out int collisionEventMode)
    {
        // A value of 0 is both the fallback and a value native code could return. Callers
        // therefore look at result, not at collisionEventMode, to tell whether the read took
        // place.
        collisionEventMode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_event_mode(rigidBodyHandle, out collisionEventMode);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address is forwarded unchanged and must point to int-sized storage, matching the typed
    /// overload's out int.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetCollisionEventModeRaw(ulong rigidBodyHandle, nint outCollisionEventMode)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_collision_event_mode(rigidBodyHandle, outCollisionEventMode);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Unlike the collision-event-mode setter, this returns the native bool directly rather than a
    /// result code. False is also the fallback, so an empty or filled interopError_ is what
    /// separates a native false from a missing library or entry point.
    /// </summary>
    internal static bool RigidBodySetContactEventMode(ulong rigidBodyHandle, int mode)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_set_contact_event_mode(rigidBodyHandle, mode);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// This returns the mode itself, with no result code. On the fallback path it returns 0, so a
    /// caller that must tell a real mode of 0 from a failed call checks interopError_ afterwards.
    /// </summary>
    internal static int RigidBodyGetContactEventMode(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_get_contact_event_mode(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return 0;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return 0;
        }
    }

    /// <summary>
    /// The fallback is -1, which keeps a failed call apart from a count of 0. The by-index getters
    /// below take index without comparing it to this count.
    /// </summary>
    internal static int RigidBodyGetContactCount(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_get_contact_count(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            // A negative fallback lets callers branch on a sign test instead of inspecting
            // interopError_.
            return -1;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// The contact point comes back as three separate floats, all left at zero on the fallback
    /// path. index is forwarded unchecked; for example, after a count of 3 the indices a caller
    /// would pass are 0, 1 and 2.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactPointByIndex(ulong rigidBodyHandle, int index, out float x, out float y, out float z)
    {
        x = 0.0f;
        y = 0.0f;
        z = 0.0f;
        try
        {
            interopError_ = string.Empty;
            // The three out parameters are passed straight to the native call, so any values it
            // writes replace the zeros set above.
            return (RbfxApiResult)rbfx_rigidbody_get_contact_point_by_index(rigidBodyHandle, index, out x, out y, out z);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This has the same shape as the contact-point getter: three float components and an index
    /// forwarded without checks. Here the components are the normal.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactNormalByIndex(ulong rigidBodyHandle, int index, out float x, out float y, out float z)
    {
        x = 0.0f;
        y = 0.0f;
        z = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_normal_by_index(rigidBodyHandle, index, out x, out y, out z);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Only one float comes back per contact index. It stays 0.0f if the library or entry point is
    /// missing.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetContactImpulseByIndex(ulong rigidBodyHandle, int index, out float impulse)
    {
        impulse = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_contact_impulse_by_index(rigidBodyHandle, index, out impulse);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The event kind is passed through as a plain int with no mapping here, and 0 is also the
    /// fallback value.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventKind(ulong rigidBodyHandle, out int eventKind)
    {
        eventKind = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_kind(rigidBodyHandle, out eventKind);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address is forwarded unchanged and must point to int-sized storage that stays valid for
    /// the call.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventKindRaw(ulong rigidBodyHandle, nint outEventKind)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_kind(rigidBodyHandle, outEventKind);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// 0ul is written before the try, so that is the handle callers see when the native call never
    /// runs.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventOtherBodyHandle(ulong rigidBodyHandle, out ulong otherBodyHandle)
    {
        otherBodyHandle = 0ul;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_other_body_handle(rigidBodyHandle, out otherBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The storage behind the address must hold a ulong, matching the typed overload's out
    /// parameter.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventOtherBodyHandleRaw(ulong rigidBodyHandle, nint outOtherBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_other_body_handle(rigidBodyHandle, outOtherBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Native code fills three separate floats, which are then packed into one RbfxVector3.
    /// RigidBodyShapeSetOffset does the reverse and splits a vector into floats.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventPoint(ulong rigidBodyHandle, out RbfxVector3 point)
    {
        point = default;
        try
        {
            interopError_ = string.Empty;
            var result = (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_point(rigidBodyHandle, out var x, out var y, out var z);
            // The vector is built right after the call and before result is returned. point is
            // therefore always assigned on this path, from whatever values the native side wrote.
            point = new RbfxVector3(x, y, z);
            return result;
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This form takes three separate addresses, one per float component. Each must point to its
    /// own float-sized storage, not to one RbfxVector3.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventPointRaw(ulong rigidBodyHandle, nint outX, nint outY, nint outZ)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_point(rigidBodyHandle, outX, outY, outZ);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This works like the last-event point getter. The three floats returned by the native call
    /// are gathered into normal.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventNormal(ulong rigidBodyHandle, out RbfxVector3 normal)
    {
        normal = default;
        try
        {
            interopError_ = string.Empty;
            var result = (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_normal(rigidBodyHandle, out var x, out var y, out var z);
            // As with the point, normal is assembled whatever code result holds, and the code is
            // returned unchanged.
            normal = new RbfxVector3(x, y, z);
            return result;
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// There are three independent float addresses, one per axis of the normal. None of them is
    /// checked before the call.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventNormalRaw(ulong rigidBodyHandle, nint outX, nint outY, nint outZ)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_normal(rigidBodyHandle, outX, outY, outZ);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The impulse goes straight into the out float, and the 0.0f set above remains only on the
    /// fallback path.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventImpulse(ulong rigidBodyHandle, out float impulse)
    {
        impulse = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_impulse(rigidBodyHandle, out impulse);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address must reference float-sized storage that the caller owns.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLastContactEventImpulseRaw(ulong rigidBodyHandle, nint outImpulse)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_last_contact_event_impulse(rigidBodyHandle, outImpulse);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This takes only the body handle and returns a code, so there is no out value to preset
    /// before the try.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventStatsReset(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_stats_reset(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The total is written straight into totalCount, and it stays 0 on the fallback path.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventStatsGetTotalCount(ulong rigidBodyHandle, out int totalCount)
    {
        totalCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_stats_get_total_count(rigidBodyHandle, out totalCount);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// kind is forwarded as given with no range check, and kindCount stays 0 if the native call
    /// never runs.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventStatsGetCountByKind(ulong rigidBodyHandle, int kind, out int kindCount)
    {
        kindCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_stats_get_count_by_kind(rigidBodyHandle, kind, out kindCount);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Only the body handle is passed. The count and item getters that follow also take just that
    /// handle, so it alone identifies which captured snapshot they read.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventSnapshotCapture(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_snapshot_capture(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// snapshotCount defaults to 0, so a caller looping from 0 to snapshotCount minus 1 does
    /// nothing on the fallback path.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventSnapshotGetCount(ulong rigidBodyHandle, out int snapshotCount)
    {
        snapshotCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_snapshot_get_count(rigidBodyHandle, out snapshotCount);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// One native call fills eleven outputs for one snapshot entry, and the six loose floats px to
    /// nz are packed into point and normal afterwards. index is forwarded unchecked; for example, a
    /// snapshot count of 2 leaves 0 and 1 as the indices to pass.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventSnapshotGetItemByIndex(
        ulong rigidBodyHandle,
        int index,
        out int kind,
        out ulong otherBodyHandle,
        out RbfxVector3 point,
        out RbfxVector3 normal,
        out float impulse)
    {
        // All five outputs are assigned first because every return path, including both catch
        // blocks, must leave them set.
        kind = 0;
        otherBodyHandle = 0ul;
        point = default;
        normal = default;
        impulse = 0.0f;
        try
        {
            interopError_ = string.Empty;
            var result = (RbfxApiResult)rbfx_rigidbody_contact_event_snapshot_get_item_by_index(
                rigidBodyHandle,
                index,
                out kind,
                out otherBodyHandle,
                out var px,
                out var py,
                out var pz,
                out var nx,
                out var ny,
                out var nz,
                out impulse);
            // px, py and pz form point and nx, ny and nz form normal. Swapping the order of these
            // out arguments would silently mix the two vectors.
            point = new RbfxVector3(px, py, pz);
            normal = new RbfxVector3(nx, ny, nz);
            return result;
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// capacity is forwarded as given, so zero or negative values reach native code, and only the
    /// returned code shows how they were handled.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventHistorySetCapacity(ulong rigidBodyHandle, int capacity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_history_set_capacity(rigidBodyHandle, capacity);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The capacity read back comes straight from native code and stays 0 on the fallback path.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventHistoryGetCapacity(ulong rigidBodyHandle, out int capacity)
    {
        capacity = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_history_get_capacity(rigidBodyHandle, out capacity);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// count defaults to 0. Indices passed to the history item getter must stay below this count,
    /// and the getter itself does not check them.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventHistoryGetCount(ulong rigidBodyHandle, out int count)
    {
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_history_get_count(rigidBodyHandle, out count);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Unlike the snapshot getter, a history entry arrives as one RbfxContactEventHistoryItemNative
    /// struct written straight into item. That struct's layout must match what the native side
    /// writes.
    /// </summary>
    internal static RbfxApiResult RigidBodyContactEventHistoryGetItemByIndex(
        ulong rigidBodyHandle,
        int index,
        out RbfxContactEventHistoryItemNative item)
    {
        item = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_contact_event_history_get_item_by_index(
                rigidBodyHandle,
                index,
                out item);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The native bool is returned directly. False covers both a native refusal and a missing
    /// library or entry point, and only interopError_ separates the two.
    /// </summary>
    internal static bool RigidBodyAddShape(ulong rigidBodyHandle, ulong shapeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_add_shape(rigidBodyHandle, shapeHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Like the add call, this returns the native bool, so an empty interopError_ after a false
    /// result means native code itself returned false.
    /// </summary>
    internal static bool RigidBodyRemoveShape(ulong rigidBodyHandle, ulong shapeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_remove_shape(rigidBodyHandle, shapeHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// This copies shape handles into outShapes and returns the native int. It returns -1 both for
    /// arguments rejected here and on the fallback path.
    /// </summary>
    internal static int RigidBodyGetShapes(ulong rigidBodyHandle, int maxShapes, ulong[] outShapes)
    {
        // This check runs before the try, so on this early return interopError_ keeps whatever the
        // previous call left in it instead of being cleared.
        if (maxShapes < 0)
        {
            return -1;
        }

        // Native code receives maxShapes alongside the array address, so a positive maxShapes
        // needs an array at least that long. For example, maxShapes 4 with a 3-element array
        // returns -1, while maxShapes 0 accepts a null array.
        if (maxShapes > 0 && (outShapes == null || outShapes.Length < maxShapes))
        {
            return -1;
        }

        // default means not allocated. The finally block checks this, so it never frees a handle
        // that was never taken.
        global::System.Runtime.InteropServices.GCHandle pinned = default;
        try
        {
            interopError_ = string.Empty;
            var pointer = global::System.IntPtr.Zero;
            // With maxShapes 0 nothing is pinned and a zero pointer goes to native code together
            // with a limit of 0.
            if (maxShapes > 0)
            {
                // Pinning keeps the garbage collector from moving the array while native code
                // holds its address. AddrOfPinnedObject gives the address of element 0.
                pinned = global::System.Runtime.InteropServices.GCHandle.Alloc(outShapes, global::System.Runtime.InteropServices.GCHandleType.Pinned);
                pointer = pinned.AddrOfPinnedObject();
            }

            // The returned int goes to the caller as it is. The pin is released only after this
            // call returns, in the finally block.
            return rbfx_rigidbody_get_shapes(rigidBodyHandle, pointer, maxShapes);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        finally
        {
            // This runs on every exit, including both catch paths, so the pin never outlives the
            // call.
            if (pinned.IsAllocated)
            {
                pinned.Free();
            }
        }
    }

    /// <summary>
    /// The raw form takes the pointer before maxShapes, matching the native call, while
    /// RigidBodyGetShapes takes maxShapes before the array. No argument is checked here, so
    /// outShapes must address room for maxShapes ulong values.
    /// </summary>
    internal static int RigidBodyGetShapesRaw(ulong rigidBodyHandle, nint outShapes, int maxShapes)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_get_shapes(rigidBodyHandle, outShapes, maxShapes);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return -1;
        }
    }

    /// <summary>
    /// offset is split into its X, Y and Z floats for the native call. The native bool is returned,
    /// and false is also the fallback value.
    /// </summary>
    internal static bool RigidBodyShapeSetOffset(ulong rigidBodyHandle, ulong shapeHandle, RbfxVector3 offset)
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_rigidbody_shape_set_offset(rigidBodyHandle, shapeHandle, offset.X, offset.Y, offset.Z);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// This takes only the handle and returns a result code, so the fallback path has no out value
    /// to reset.
    /// </summary>
    internal static RbfxApiResult RigidBodyActivate(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_activate(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This uses the same rule as the trigger getter: the marshaled int is mapped so that any
    /// nonzero value gives true. isActive stays false if the native call never runs.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetActive(ulong rigidBodyHandle, out bool isActive)
    {
        isActive = false;
        try
        {
            interopError_ = string.Empty;
            // result is captured first, then the flag is converted, so isActive is assigned
            // whatever the returned code is.
            var result = (RbfxApiResult)rbfx_rigidbody_get_active(rigidBodyHandle, out var marshaledActive);
            isActive = marshaledActive != 0;
            return result;
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address goes to native code unchanged. Its contents follow the same zero-or-nonzero rule
    /// as the typed overload.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetActiveRaw(ulong rigidBodyHandle, nint outIsActive)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_active(rigidBodyHandle, outIsActive);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// This passes only the handle and returns the native code cast to RbfxApiResult.
    /// </summary>
    internal static RbfxApiResult RigidBodyResetForces(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_reset_forces(rigidBodyHandle);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// threshold is forwarded as given with no range check, so negative or NaN values reach native
    /// code unchanged.
    /// </summary>
    internal static RbfxApiResult RigidBodySetLinearRestThreshold(ulong rigidBodyHandle, float threshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_linear_rest_threshold(rigidBodyHandle, threshold);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    internal static RbfxApiResult RigidBodyGetLinearRestThreshold(ulong rigidBodyHandle, out float threshold)
    {
        // 0.0f is the fallback. When the native call runs, it writes threshold directly through
        // the out parameter.
        threshold = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_rest_threshold(rigidBodyHandle, out threshold);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The address must reference float-sized storage that stays valid until the call returns.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearRestThresholdRaw(ulong rigidBodyHandle, nint outThreshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_rest_threshold(rigidBodyHandle, outThreshold);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// As with the linear threshold, the float reaches native code unchanged and only the returned
    /// code reports the outcome.
    /// </summary>
    internal static RbfxApiResult RigidBodySetAngularRestThreshold(ulong rigidBodyHandle, float threshold)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_angular_rest_threshold(rigidBodyHandle, threshold);
        }
        catch (global::System.DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (global::System.EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    #endregion
}
