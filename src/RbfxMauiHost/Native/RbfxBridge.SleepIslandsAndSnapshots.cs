/*
 * Wraps native engine entry points for physics sleep diagnostics, the sleep-reason dictionary,
 * constraints, islands, per-body reset snapshots, scene statistics and node hierarchy queries,
 * casting each native status integer to RbfxApiResult. Every wrapper has the same shape: preset
 * its out values, clear the shared interopError_ field, call native, and on DllNotFoundException
 * or EntryPointNotFoundException keep the exception message and return NotImplemented, false or -1
 * instead of throwing. GetLastError reads interopError_ first and only asks native for error text
 * when that field is empty, so it describes whichever wrapper ran last. String and array results
 * use a size probe followed by a fill into buffers the bridge allocates and frees itself, while
 * the Raw overloads pass caller-supplied destination pointers straight through.
 */
namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Takes no arguments and reads nothing back; the native status integer is cast directly to
    /// RbfxApiResult, so a code outside the enum's named members still arrives as its raw numeric
    /// value.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldResetSleepTransitionAggregateDiagnostics()
    {
        try
        {
            // Cleared before every native call so GetLastError does not report a load failure left
            // by an earlier wrapper; after a call that reaches native, this empty value is what
            // lets GetLastError fall through to native error text.
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_reset_sleep_transition_aggregate_diagnostics();
        }
        catch (DllNotFoundException ex)
        {
            // A missing library surfaces on the first call into it; the message is kept for
            // GetLastError and the failure is folded into NotImplemented rather than propagated.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // A library that loads but lacks this export lands here and gets the same
            // NotImplemented, so the two cases differ only in the kept message.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same reset-and-report shape as the transition reset above; the two resets are separate calls
    /// and no order between them is enforced here.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldResetSleepAggregateDiagnostics()
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_reset_sleep_aggregate_diagnostics();
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads three reset generation counters in one native call. The outs are zeroed first because
    /// the catch paths return without assigning them, so after a load failure callers read 0 for
    /// all three alongside NotImplemented.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetGeneration(
        out int outBodyResetGeneration,
        out int outTransitionResetGeneration,
        out int outCombinedResetGeneration)
    {
        outBodyResetGeneration = 0;
        outTransitionResetGeneration = 0;
        outCombinedResetGeneration = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_generation(
                out outBodyResetGeneration,
                out outTransitionResetGeneration,
                out outCombinedResetGeneration);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Pointer overload: the three nint values go to native unchanged as destination addresses, so
    /// the caller owns that memory, must keep it valid for the call, and gets no zeroing from this
    /// wrapper when the call fails.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetGenerationRaw(
        nint outBodyResetGeneration,
        nint outTransitionResetGeneration,
        nint outCombinedResetGeneration)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_generation(
                outBodyResetGeneration,
                outTransitionResetGeneration,
                outCombinedResetGeneration);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Four counts captured at the last clear; 0 after a failure looks the same as a real zero
    /// count, so the returned status must be checked first.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetSnapshotCounts(
        out int outLastClearedActiveRigidBodyCount,
        out int outLastClearedSleepingRigidBodyCount,
        out int outLastClearedTotalSleepTransitionCount,
        out int outLastClearedTotalWakeTransitionCount)
    {
        outLastClearedActiveRigidBodyCount = 0;
        outLastClearedSleepingRigidBodyCount = 0;
        outLastClearedTotalSleepTransitionCount = 0;
        outLastClearedTotalWakeTransitionCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts(
                out outLastClearedActiveRigidBodyCount,
                out outLastClearedSleepingRigidBodyCount,
                out outLastClearedTotalSleepTransitionCount,
                out outLastClearedTotalWakeTransitionCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Raw counterpart of the snapshot counts; it writes nothing itself, so on NotImplemented the
    /// caller's memory keeps whatever it held before.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetSnapshotCountsRaw(
        nint outLastClearedActiveRigidBodyCount,
        nint outLastClearedSleepingRigidBodyCount,
        nint outLastClearedTotalSleepTransitionCount,
        nint outLastClearedTotalWakeTransitionCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts(
                outLastClearedActiveRigidBodyCount,
                outLastClearedSleepingRigidBodyCount,
                outLastClearedTotalSleepTransitionCount,
                outLastClearedTotalWakeTransitionCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Snapshot-initialized flags come back as ints plus the last reset selector; a 0 flag is also
    /// what the preset leaves after a load failure, so check the status before trusting it.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetSnapshotFlags(
        out int outBodySnapshotInitialized,
        out int outTransitionSnapshotInitialized,
        out int outCombinedSnapshotInitialized,
        out int outLastResetSelector)
    {
        outBodySnapshotInitialized = 0;
        outTransitionSnapshotInitialized = 0;
        outCombinedSnapshotInitialized = 0;
        outLastResetSelector = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags(
                out outBodySnapshotInitialized,
                out outTransitionSnapshotInitialized,
                out outCombinedSnapshotInitialized,
                out outLastResetSelector);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same caller-owned pointer contract as the other Raw overloads, with four destinations.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepAggregateResetSnapshotFlagsRaw(
        nint outBodySnapshotInitialized,
        nint outTransitionSnapshotInitialized,
        nint outCombinedSnapshotInitialized,
        nint outLastResetSelector)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags(
                outBodySnapshotInitialized,
                outTransitionSnapshotInitialized,
                outCombinedSnapshotInitialized,
                outLastResetSelector);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Entry count for the sleep-reason dictionary; a loop over the index accessors below up to
    /// this count runs zero times when the count comes back 0 after a failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryCount(out int outEntryCount)
    {
        outEntryCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_count(out outEntryCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// entryIndex has no managed range check; it goes to native unchanged and an out-of-range index
    /// is reported only through the returned status.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryCodeAt(int entryIndex, out int outReasonCode)
    {
        outReasonCode = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_code_at(entryIndex, out outReasonCode);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Fetches an entry name with two native calls: a probe with a null buffer and zero capacity
    /// that reports the needed byte count, then a fill into a buffer of exactly that size.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryNameAt(int entryIndex, out string outName)
    {
        outName = string.Empty;
        try
        {
            interopError_ = string.Empty;
            var needed = 0u;
            var probeResult = (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_name_at(
                entryIndex,
                IntPtr.Zero,
                0,
                out needed);
            // The probe may legitimately answer InsufficientBuffer because it was given no room;
            // any other non-Ok status is returned with outName still empty.
            if (probeResult != RbfxApiResult.Ok && probeResult != RbfxApiResult.InsufficientBuffer)
            {
                return probeResult;
            }

            // needed counts the terminating byte, so 0 or 1 means an empty name; returning Ok here
            // skips the allocation and leaves outName empty.
            if (needed <= 1)
            {
                return RbfxApiResult.Ok;
            }

            // Unmanaged buffer owned by this method, released in the finally block even if the
            // fill call or the copy throws.
            var namePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)needed);
            try
            {
                var result = (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_name_at(
                    entryIndex,
                    namePtr,
                    needed,
                    out _);
                // The name is decoded only on Ok; any other fill status is returned with outName
                // still empty.
                if (result == RbfxApiResult.Ok)
                {
                    // Copies needed minus 1 bytes to drop the trailing terminator before UTF-8
                    // decoding; a name needing 5 bytes has 4 bytes copied and decoded.
                    var nameBytes = new byte[needed - 1];
                    System.Runtime.InteropServices.Marshal.Copy(namePtr, nameBytes, 0, nameBytes.Length);
                    outName = System.Text.Encoding.UTF8.GetString(nameBytes);
                }

                return result;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(namePtr);
            }
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The kind comes back as a raw int with no mapping in this bridge, 0 on any failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryKindAt(int entryIndex, out int outReasonKind)
    {
        outReasonKind = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_at(entryIndex, out outReasonKind);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Presets -1 rather than 0 because 0 is a valid entry index, so a failed load never reads as a
    /// match on the first entry.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryIndexByCode(int reasonCode, out int outEntryIndex)
    {
        outEntryIndex = -1;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_index_by_code(reasonCode, out outEntryIndex);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same probe-then-fill pattern as the by-index lookup, but here the size is an int and the
    /// probe must return Ok exactly; an InsufficientBuffer from the probe is handed back to the
    /// caller unchanged.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryNameByCode(int reasonCode, out string outName)
    {
        outName = string.Empty;
        try
        {
            interopError_ = string.Empty;
            var needed = 0;
            var result = (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_name_by_code(reasonCode, IntPtr.Zero, 0, out needed);
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            // Sized from the probe's needed value and freed in the finally block below.
            var namePtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(needed);
            try
            {
                var finalResult = (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_name_by_code(reasonCode, namePtr, needed, out _);
                if (finalResult == RbfxApiResult.Ok)
                {
                    // Same terminator handling as the by-index lookup: a needed of 8 copies 7
                    // bytes.
                    var nameBytes = new byte[needed - 1];
                    System.Runtime.InteropServices.Marshal.Copy(namePtr, nameBytes, 0, nameBytes.Length);
                    outName = System.Text.Encoding.UTF8.GetString(nameBytes);
                }

                return finalResult;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(namePtr);
            }
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Kind lookup keyed by reason code instead of position, so no entry index is needed first.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetSleepReasonDictionaryEntryKindByCode(int reasonCode, out int outReasonKind)
    {
        outReasonKind = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_by_code(reasonCode, out outReasonKind);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Existence is reported as an int flag next to the status, 0 after a load failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldContainsSleepReasonDictionaryCode(int reasonCode, out int outExists)
    {
        outExists = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_contains_sleep_reason_dictionary_code(reasonCode, out outExists);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the native bool directly instead of a status; false covers both a native false and a
    /// missing library or export, which only GetLastError tells apart.
    /// </summary>
    internal static bool PhysicsWorldGetSleepStatesAggregate(
        out int sleepingBodiesCount,
        out int activeIslandCount,
        out int totalBodiesCount)
    {
        sleepingBodiesCount = 0;
        activeIslandCount = 0;
        totalBodiesCount = 0;
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_sleep_states_aggregate(
                out sleepingBodiesCount,
                out activeIslandCount,
                out totalBodiesCount);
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
    /// Reports a snapshot time in milliseconds and the sleeping count at that moment; both stay 0
    /// when the call cannot be made.
    /// </summary>
    internal static bool PhysicsWorldResetSleepDiagnosticsWithSnapshot(
        out uint snapshotTimeMs,
        out int sleepingCountAtReset)
    {
        snapshotTimeMs = 0;
        sleepingCountAtReset = 0;
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_reset_sleep_diagnostics_with_snapshot(
                out snapshotTimeMs,
                out sleepingCountAtReset);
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
    /// Count getters return -1 on a load failure so a real count of 0 stays distinguishable; treat
    /// any negative result as unavailable.
    /// </summary>
    internal static int PhysicsWorldGetActiveIslandCount()
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_active_island_count();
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
    /// Same -1 convention as the active island count.
    /// </summary>
    internal static int PhysicsWorldGetSleepingBodiesCount()
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_sleeping_bodies_count();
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
    /// Same -1 convention; a non-negative value comes straight from native.
    /// </summary>
    internal static int PhysicsWorldGetBodyCount()
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_body_count();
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
    /// Constraint count; the by-index constraint getters below take an index with no managed bounds
    /// check.
    /// </summary>
    internal static int PhysicsWorldGetConstraintCount()
    {
        try
        {
            interopError_ = string.Empty;
            return rbfx_physics_world_get_constraint_count();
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
    /// Constraint type comes back as a raw int with no mapping here, 0 on any failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintTypeByIndex(int index, out int type)
    {
        type = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_type_by_index(index, out type);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Enabled is an int flag rather than a bool, 0 on any failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintEnabledByIndex(int index, out int enabled)
    {
        enabled = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_enabled_by_index(index, out enabled);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same int-flag convention as the enabled query.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintDisableCollisionByIndex(int index, out int disableCollision)
    {
        disableCollision = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_disable_collision_by_index(index, out disableCollision);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Applied impulse as a float, 0.0 when the call cannot be made.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintAppliedImpulseByIndex(int index, out float impulse)
    {
        impulse = 0.0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_applied_impulse_by_index(index, out impulse);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns both body handles of one constraint in a single call, as the same ulong handle type
    /// that the island and rigid-body queries accept; both are 0 on failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintBodyHandlesByIndex(int index, out ulong bodyAHandle, out ulong bodyBHandle)
    {
        bodyAHandle = 0;
        bodyBHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_body_handles_by_index(index, out bodyAHandle, out bodyBHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Island queries, unlike the world getters above, take an explicit world handle; the
    /// islandIndex arguments to the per-island getters below are checked only natively.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetIslandCount(ulong worldHandle, out uint islandCount)
    {
        islandCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_island_count(worldHandle, out islandCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Body count for one island; with the handle-by-index query below it lets a caller enumerate
    /// an island's bodies.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetBodyCountInIsland(ulong worldHandle, uint islandIndex, out uint bodyCount)
    {
        bodyCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_body_count_in_island(worldHandle, islandIndex, out bodyCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Contact count for one island, 0 on failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetContactCountInIsland(ulong worldHandle, uint islandIndex, out uint contactCount)
    {
        contactCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_contact_count_in_island(worldHandle, islandIndex, out contactCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Constraint count for one island, 0 on failure.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetConstraintCountInIsland(ulong worldHandle, uint islandIndex, out uint constraintCount)
    {
        constraintCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_constraint_count_in_island(worldHandle, islandIndex, out constraintCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// islandIndex and bodyIndex together select one body handle; the handle is 0 when the call
    /// cannot be made.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetBodyHandleByIslandAndIndex(ulong worldHandle, uint islandIndex, uint bodyIndex, out ulong bodyHandle)
    {
        bodyHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_body_handle_by_island_and_index(worldHandle, islandIndex, bodyIndex, out bodyHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reverse lookup from body to island; the 0 preset is also a valid island index, so the status
    /// must be checked before using islandIndex.
    /// </summary>
    internal static RbfxApiResult PhysicsWorldGetIslandByBodyHandle(ulong worldHandle, ulong bodyHandle, out uint islandIndex)
    {
        islandIndex = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_physics_world_get_island_by_body_handle(worldHandle, bodyHandle, out islandIndex);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Per-body reset snapshot: two generation counters and the sleep and wake transition counts
    /// captured at the last clear, all 0 on failure.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSleepDiagnosticsResetSnapshot(
        ulong rigidBodyHandle,
        out int outTransitionResetGeneration,
        out int outReasonResetGeneration,
        out int outLastClearedSleepTransitionCount,
        out int outLastClearedWakeTransitionCount)
    {
        outTransitionResetGeneration = 0;
        outReasonResetGeneration = 0;
        outLastClearedSleepTransitionCount = 0;
        outLastClearedWakeTransitionCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot(
                rigidBodyHandle,
                out outTransitionResetGeneration,
                out outReasonResetGeneration,
                out outLastClearedSleepTransitionCount,
                out outLastClearedWakeTransitionCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Companion to the per-body snapshot, returning the last cleared reason codes and whether each
    /// snapshot was initialized, as int flags.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetSleepDiagnosticsResetSnapshotMeta(
        ulong rigidBodyHandle,
        out int outLastClearedSleepReasonCode,
        out int outLastClearedWakeReasonCode,
        out int outTransitionSnapshotInitialized,
        out int outReasonSnapshotInitialized)
    {
        outLastClearedSleepReasonCode = 0;
        outLastClearedWakeReasonCode = 0;
        outTransitionSnapshotInitialized = 0;
        outReasonSnapshotInitialized = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta(
                rigidBodyHandle,
                out outLastClearedSleepReasonCode,
                out outLastClearedWakeReasonCode,
                out outTransitionSnapshotInitialized,
                out outReasonSnapshotInitialized);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// A kept managed load failure wins; otherwise the native error text is fetched with a
    /// probe-then-fill sequence like the name lookups.
    /// </summary>
    internal static string GetLastError()
    {
        if (!string.IsNullOrEmpty(interopError_))
        {
            return interopError_;
        }

        uint needed;
        try
        {
            // Probes the extended export with a null buffer and zero capacity to learn the byte
            // length, terminator included; its first argument is 0 in both calls.
            needed = rbfx_get_last_error_utf8_ex(0, IntPtr.Zero, 0);
        }
        catch (EntryPointNotFoundException)
        {
            // Falls back to the older export when the loaded library lacks the extended one.
            needed = rbfx_get_last_error_utf8(IntPtr.Zero, 0);
        }

        // 0 or 1 means no text beyond the terminator.
        if (needed <= 1)
        {
            return string.Empty;
        }

        var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)needed);
        try
        {
            try
            {
                // The fill call's return is discarded because the size is already known; the
                // export choice is retried in the same order as the probe.
                _ = rbfx_get_last_error_utf8_ex(0, ptr, needed);
            }
            catch (EntryPointNotFoundException)
            {
                _ = rbfx_get_last_error_utf8(ptr, needed);
            }

            // Copies needed minus 1 bytes, dropping the terminator: 12 needed gives an 11-byte
            // UTF-8 string.
            var bytes = new byte[needed - 1];
            System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Builds structured error info from GetLastError's text, taking a reason code from a leading
    /// prefix before a colon when there is one and otherwise using queryPhase.
    /// </summary>
    internal static RbfxLastErrorExInfo GetLastErrorExInfo(RbfxApiResult codeHint, string queryPhase)
    {
        var text = GetLastError()?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            // With no text, codeHint is dropped and 0 with "none" is reported, so the hint only
            // appears alongside actual text.
            return new RbfxLastErrorExInfo(string.Empty, 0, "none");
        }

        const string reasonCodeUnknown = "unknown";
        var reasonCode = reasonCodeUnknown;
        // Only the first colon counts: for "Timeout: waited: retry" the reason code is "Timeout".
        var separatorIndex = text.IndexOf(':');
        // An index of 0 means the text starts with a colon, so there is no prefix and the code
        // stays "unknown".
        if (separatorIndex > 0)
        {
            var candidate = text[..separatorIndex].Trim();
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                reasonCode = candidate;
            }
        }

        // queryPhase fills in only when no prefix was found: text "body missing" with phase " scan
        // " yields "scan".
        if (!string.IsNullOrWhiteSpace(queryPhase) && reasonCode == reasonCodeUnknown)
        {
            reasonCode = queryPhase.Trim();
        }

        // codeHint is stored as its integer value next to the trimmed text.
        return new RbfxLastErrorExInfo(text, (int)codeHint, reasonCode);
    }

    /// <summary>
    /// Position, rotation and scale come from one native call, so all three describe the same
    /// moment; all are default structs on failure.
    /// </summary>
    internal static RbfxApiResult NodeGetWorldTransformSnapshot(
        ulong nodeHandle,
        out RbfxVector3 position,
        out RbfxQuaternion rotation,
        out RbfxVector3 scale)
    {
        position = default;
        rotation = default;
        scale = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_transform_snapshot(nodeHandle, out position, out rotation, out scale);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Starts with a 256-slot buffer and relies on native writing the child count back through
    /// count: the actual count on Ok, or the required size with InsufficientBuffer.
    /// </summary>
    internal static RbfxApiResult NodeGetChildrenList(ulong nodeHandle, out List<ulong> childHandles)
    {
        childHandles = [];
        uint count = 256;
        var nativeChildHandles = new ulong[count];
        try
        {
            interopError_ = string.Empty;
            var result = (RbfxApiResult)rbfx_node_get_children_list(nodeHandle, nativeChildHandles, ref count);
            // Retries exactly once with an array of the reported size; for 300 children the first
            // call reports 300, the array grows to 300 and the second call fills it. Whatever the
            // retry returns, including another InsufficientBuffer, is passed back as is.
            if (result == RbfxApiResult.InsufficientBuffer)
            {
                nativeChildHandles = new ulong[count];
                result = (RbfxApiResult)rbfx_node_get_children_list(nodeHandle, nativeChildHandles, ref count);
            }

            // Copies only the first count entries, so with 3 children just 3 of the 256 slots are
            // read; on any non-Ok status childHandles stays empty.
            if (result == RbfxApiResult.Ok)
            {
                for (uint i = 0; i < count; i++)
                {
                    childHandles.Add(nativeChildHandles[i]);
                }
            }

            return result;
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Six scene statistics in one native call, all 0 on failure.
    /// </summary>
    internal static RbfxApiResult SceneGetStatsSnapshot(
        ulong sceneHandle,
        out uint nodeCount,
        out uint componentCount,
        out uint staticModelCount,
        out uint lightCount,
        out uint animatedModelCount,
        out uint rigidbodyCount)
    {
        nodeCount = 0;
        componentCount = 0;
        staticModelCount = 0;
        lightCount = 0;
        animatedModelCount = 0;
        rigidbodyCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_scene_get_stats_snapshot(
                sceneHandle,
                out nodeCount,
                out componentCount,
                out staticModelCount,
                out lightCount,
                out animatedModelCount,
                out rigidbodyCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same 256-slot, single-retry pattern as NodeGetChildrenList, with namePrefix passed unchanged
    /// to native for matching.
    /// </summary>
    internal static RbfxApiResult SceneFindNodesByNamePrefix(ulong sceneHandle, string namePrefix, out List<ulong> nodeHandles)
    {
        nodeHandles = [];
        uint count = 256;
        var nativeNodeHandles = new ulong[count];
        try
        {
            interopError_ = string.Empty;
            // On InsufficientBuffer, count holds the size needed for the retry below; on Ok it
            // holds the number of matches written.
            var result = (RbfxApiResult)rbfx_scene_find_nodes_by_name_prefix(sceneHandle, namePrefix, nativeNodeHandles, ref count);
            if (result == RbfxApiResult.InsufficientBuffer)
            {
                nativeNodeHandles = new ulong[count];
                result = (RbfxApiResult)rbfx_scene_find_nodes_by_name_prefix(sceneHandle, namePrefix, nativeNodeHandles, ref count);
            }

            // Matches reach nodeHandles only on Ok, in the order native wrote them.
            if (result == RbfxApiResult.Ok)
            {
                for (uint i = 0; i < count; i++)
                {
                    nodeHandles.Add(nativeNodeHandles[i]);
                }
            }

            return result;
        }
        catch (DllNotFoundException ex)
        {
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
