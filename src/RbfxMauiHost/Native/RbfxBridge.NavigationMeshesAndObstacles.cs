/*
 * Wraps the native navigation calls. Each method clears the shared interopError_ field, forwards
 * its handle and arguments to a matching rbfx_ entry point, and casts the returned integer to
 * RbfxApiResult. Getters preset their out values to zero or default before the call, so callers
 * always get a defined value even when the native call is never reached. If the library cannot be
 * loaded or an entry point is absent, the loader message is stored in interopError_ and
 * NotImplemented is returned; any other exception reaches the caller. Obstacles and dynamic meshes
 * are reached through handles from the attach methods, and later calls take those handles as their
 * first argument.
 */
using System;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Passes radius through unchanged. No range check happens on this side, so negative, zero or
    /// NaN values reach the native setter, and only its status code tells whether they were
    /// accepted.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetAgentRadius(ulong componentHandle, float radius)
    {
        try
        {
            // Cleared first so that a successful call does not keep a message left by an earlier
            // failed wrapper. Every method in this class shares this field, so it reflects only
            // the most recent call.
            interopError_ = string.Empty;
            // The cast does not check the value: a native status that matches no RbfxApiResult
            // member is returned as that raw number.
            return (RbfxApiResult)rbfx_navigation_mesh_set_agent_radius(componentHandle, radius);
        }
        catch (DllNotFoundException ex)
        {
            // Raised when the native library cannot be loaded. The runtime's message is kept so
            // the reason the call did nothing can be shown later.
            interopError_ = ex.Message;
            // NotImplemented here means the native code could not be reached, not that the native
            // call ran and refused the request.
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // Raised when the library loads but lacks this export, so only this wrapper fails
            // while the others keep working.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the radius back through an out parameter. Example: with the library missing, this
    /// returns NotImplemented, radius stays 0f, and interopError_ holds the loader message.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentRadius(ulong componentHandle, out float radius)
    {
        // Assigned before the try because C# requires every out parameter to be set on each return
        // path, including the two catch blocks.
        radius = 0f;
        try
        {
            interopError_ = string.Empty;
            // If binding the entry point fails, the exception comes before any write, so the 0f
            // set above remains.
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_radius(componentHandle, out radius);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same pattern as the radius setter: the height goes to the native side untouched, and the
    /// returned status is the only sign of rejection.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetAgentHeight(ulong componentHandle, float height)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_agent_height(componentHandle, height);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the agent height. Check the status before using height, since 0f is also what a failed
    /// lookup leaves behind.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentHeight(ulong componentHandle, out float height)
    {
        height = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_height(componentHandle, out height);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sets the tile size as a float; nothing here converts or rounds it, so the value is forwarded
    /// exactly as given.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetTileSize(ulong componentHandle, float tileSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_tile_size(componentHandle, tileSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the tile size. When the library or entry point is missing, the out value is the preset
    /// 0f rather than a value from the engine.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetTileSize(ulong componentHandle, out float tileSize)
    {
        tileSize = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_tile_size(componentHandle, out tileSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the cell size unchanged. Each setter here changes one setting per native call, so
    /// setting several values takes several calls, and each one clears interopError_ again.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetCellSize(ulong componentHandle, float cellSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_cell_size(componentHandle, cellSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the cell size through the out parameter. Check the status, since a zero value alone
    /// cannot tell a failure from a stored zero.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetCellSize(ulong componentHandle, out float cellSize)
    {
        cellSize = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_cell_size(componentHandle, out cellSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the cell height. Like every setter here, it returns only the status and does not
    /// read the value back.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetCellHeight(ulong componentHandle, float cellHeight)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_cell_height(componentHandle, cellHeight);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the cell height; the preset 0f is overwritten only when the native call actually runs.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetCellHeight(ulong componentHandle, out float cellHeight)
    {
        cellHeight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_cell_height(componentHandle, out cellHeight);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// From here on the handle parameter is named navMeshHandle. It is passed to the native
    /// function in the same way as componentHandle in the methods above.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetAgentMaxClimb(ulong navMeshHandle, float agentMaxClimb)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_agent_max_climb(navMeshHandle, agentMaxClimb);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum climb into outAgentMaxClimb, which is preset to 0f for the failure paths.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentMaxClimb(ulong navMeshHandle, out float outAgentMaxClimb)
    {
        outAgentMaxClimb = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_max_climb(navMeshHandle, out outAgentMaxClimb);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Calls the raw form of the max-climb getter with IntPtr.Zero as the output location. No value
    /// is read back; only the native status is returned, showing how the native side answers a null
    /// output pointer.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentMaxClimbNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            // IntPtr.Zero is a null pointer, so the native function receives no place to write the
            // value.
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_max_climb_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the maximum slope as given; no unit conversion happens on this side.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetAgentMaxSlope(ulong navMeshHandle, float agentMaxSlope)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_agent_max_slope(navMeshHandle, agentMaxSlope);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum slope, leaving 0f in outAgentMaxSlope when the native call cannot be
    /// reached.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentMaxSlope(ulong navMeshHandle, out float outAgentMaxSlope)
    {
        outAgentMaxSlope = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_max_slope(navMeshHandle, out outAgentMaxSlope);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Null-output call for the max-slope getter, built like the max-climb one: the raw entry point
    /// gets IntPtr.Zero and only its status comes back.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetAgentMaxSlopeNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_agent_max_slope_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the minimum region size as a float, with no range check.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetRegionMinSize(ulong navMeshHandle, float regionMinSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_region_min_size(navMeshHandle, regionMinSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the minimum region size. A NotImplemented result means the value stayed at its preset
    /// 0f.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRegionMinSize(ulong navMeshHandle, out float outRegionMinSize)
    {
        outRegionMinSize = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_region_min_size(navMeshHandle, out outRegionMinSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Null-output call for the minimum region size. Nothing is written on the managed side, so the
    /// method has no out parameter.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRegionMinSizeNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_region_min_size_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the region merge size unchanged to the native setter.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetRegionMergeSize(ulong navMeshHandle, float regionMergeSize)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_region_merge_size(navMeshHandle, regionMergeSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the region merge size into outRegionMergeSize, which is preset to 0f for the catch
    /// paths.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRegionMergeSize(ulong navMeshHandle, out float outRegionMergeSize)
    {
        outRegionMergeSize = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_region_merge_size(navMeshHandle, out outRegionMergeSize);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Null-output call for the region merge size, using the raw entry point with IntPtr.Zero.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRegionMergeSizeNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_region_merge_size_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the maximum edge length unchanged; the returned status is the only feedback.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetEdgeMaxLength(ulong navMeshHandle, float edgeMaxLength)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_edge_max_length(navMeshHandle, edgeMaxLength);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum edge length. Check the status before trusting the out value.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetEdgeMaxLength(ulong navMeshHandle, out float outEdgeMaxLength)
    {
        outEdgeMaxLength = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_edge_max_length(navMeshHandle, out outEdgeMaxLength);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Null-output call for the maximum edge length; the returned status is the only result.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetEdgeMaxLengthNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_edge_max_length_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the maximum edge error unchanged.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetEdgeMaxError(ulong navMeshHandle, float edgeMaxError)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_edge_max_error(navMeshHandle, edgeMaxError);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum edge error, which is preset to 0f for the catch paths.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetEdgeMaxError(ulong navMeshHandle, out float outEdgeMaxError)
    {
        outEdgeMaxError = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_edge_max_error(navMeshHandle, out outEdgeMaxError);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Null-output call for the maximum edge error, passing IntPtr.Zero to the raw entry point.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetEdgeMaxErrorNullOut(ulong navMeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_edge_max_error_raw(navMeshHandle, IntPtr.Zero);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the detail sample distance as given; the returned status is the only feedback.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetDetailSampleDistance(ulong navMeshHandle, float detailSampleDistance)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_detail_sample_distance(navMeshHandle, detailSampleDistance);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the detail sample distance into outDetailSampleDistance, which stays 0f if the call
    /// never runs.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetDetailSampleDistance(ulong navMeshHandle, out float outDetailSampleDistance)
    {
        outDetailSampleDistance = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_detail_sample_distance(navMeshHandle, out outDetailSampleDistance);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the maximum detail sample error unchanged.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetDetailSampleMaxError(ulong navMeshHandle, float detailSampleMaxError)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_detail_sample_max_error(navMeshHandle, detailSampleMaxError);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the maximum detail sample error; 0f remains if the native call is not reached.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetDetailSampleMaxError(ulong navMeshHandle, out float outDetailSampleMaxError)
    {
        outDetailSampleMaxError = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_detail_sample_max_error(navMeshHandle, out outDetailSampleMaxError);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// The partition type is a plain int passed straight through. No enum or range check limits
    /// which values reach the native side.
    /// </summary>
    internal static RbfxApiResult NavigationMeshSetPartitionType(ulong navMeshHandle, int partitionType)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_set_partition_type(navMeshHandle, partitionType);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the partition type as an int, preset to 0. Since 0 can also be a stored value, check
    /// the status to tell it apart from a failure.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetPartitionType(ulong navMeshHandle, out int outPartitionType)
    {
        outPartitionType = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_partition_type(navMeshHandle, out outPartitionType);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sends a point and returns the nearest point through the out parameter. outNearestPoint stays
    /// at default on the failure paths.
    /// </summary>
    internal static RbfxApiResult NavigationMeshFindNearestPoint(ulong navMeshHandle, RbfxVector3 point, out RbfxVector3 outNearestPoint)
    {
        outNearestPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_find_nearest_point(navMeshHandle, point, out outNearestPoint);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Sends both the start and end points. The native side computes outResultPoint, and this
    /// wrapper adds no clamping or interpolation of its own.
    /// </summary>
    internal static RbfxApiResult NavigationMeshMoveAlongSurface(ulong navMeshHandle, RbfxVector3 start, RbfxVector3 end, out RbfxVector3 outResultPoint)
    {
        outResultPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_move_along_surface(navMeshHandle, start, end, out outResultPoint);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Takes only the handle. Any randomness happens on the native side; this wrapper keeps no seed
    /// or state between calls.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRandomPoint(ulong navMeshHandle, out RbfxVector3 outRandomPoint)
    {
        outRandomPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_random_point(navMeshHandle, out outRandomPoint);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Passes center and radius unchanged, so a zero or negative radius is not rejected here.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetRandomPointInCircle(ulong navMeshHandle, RbfxVector3 center, float radius, out RbfxVector3 outRandomPoint)
    {
        outRandomPoint = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_get_random_point_in_circle(navMeshHandle, center, radius, out outRandomPoint);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns three outputs at once. All three are preset before the try so that each has a
    /// defined value on every return path.
    /// </summary>
    internal static RbfxApiResult NavigationMeshGetDistanceToWall(ulong navMeshHandle, RbfxVector3 point, float radius, out float outDistance, out RbfxVector3 outHitPosition, out RbfxVector3 outHitNormal)
    {
        outDistance = 0f;
        outHitPosition = default;
        outHitNormal = default;
        try
        {
            interopError_ = string.Empty;
            // The three out arguments are passed in the order the method declares them: distance,
            // hit position, hit normal.
            return (RbfxApiResult)rbfx_navigation_mesh_get_distance_to_wall(navMeshHandle, point, radius, out outDistance, out outHitPosition, out outHitNormal);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Casts from start to end. The hit position and normal come back through out parameters and
    /// stay at default when the native code cannot be reached.
    /// </summary>
    internal static RbfxApiResult NavigationMeshRaycast(ulong navMeshHandle, RbfxVector3 start, RbfxVector3 end, out RbfxVector3 outHitPosition, out RbfxVector3 outHitNormal)
    {
        outHitPosition = default;
        outHitNormal = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_navigation_mesh_raycast(navMeshHandle, start, end, out outHitPosition, out outHitNormal);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Attaches a dynamic navigation mesh to the node and returns its handle. componentHandle is
    /// preset to 0, so a failed load leaves 0 rather than a stale handle. The returned handle is
    /// what DynamicNavigationMeshBuild and the obstacle-count and index methods take.
    /// </summary>
    internal static RbfxApiResult NodeAttachDynamicNavigationMesh(ulong nodeHandle, out ulong componentHandle)
    {
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            // The native side writes the new component handle directly into componentHandle.
            return (RbfxApiResult)rbfx_node_attach_dynamic_navigation_mesh(nodeHandle, out componentHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Builds the dynamic mesh in one native call. This wrapper does not wait, retry or report
    /// progress beyond the returned status.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshBuild(ulong navmeshHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_dynamic_navigation_mesh_build(navmeshHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Attaches an obstacle to the node. obstacleHandle stays 0 when the native call cannot run;
    /// the returned handle is what the Obstacle methods below take.
    /// </summary>
    internal static RbfxApiResult NodeAttachObstacle(ulong nodeHandle, out ulong obstacleHandle)
    {
        obstacleHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_obstacle(nodeHandle, out obstacleHandle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the obstacle radius unchanged to the native setter.
    /// </summary>
    internal static RbfxApiResult ObstacleSetRadius(ulong obstacleHandle, float radius)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_set_radius(obstacleHandle, radius);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the obstacle radius; 0f remains on the failure paths.
    /// </summary>
    internal static RbfxApiResult ObstacleGetRadius(ulong obstacleHandle, out float outRadius)
    {
        outRadius = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_get_radius(obstacleHandle, out outRadius);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Forwards the obstacle height unchanged.
    /// </summary>
    internal static RbfxApiResult ObstacleSetHeight(ulong obstacleHandle, float height)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_set_height(obstacleHandle, height);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the obstacle height into outHeight, which is preset to 0f.
    /// </summary>
    internal static RbfxApiResult ObstacleGetHeight(ulong obstacleHandle, out float outHeight)
    {
        outHeight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_get_height(obstacleHandle, out outHeight);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns how many obstacles the dynamic mesh reports. outCount stays 0 on failure, so a
    /// caller looping over the obstacles sees an empty list unless it checks the status.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleCount(ulong navmeshHandle, out int outCount)
    {
        outCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_dynamic_navigation_mesh_get_obstacle_count(navmeshHandle, out outCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Looks up one obstacle handle by index. The index is not checked against the count here, so
    /// an out-of-range value goes to the native side, and only its status reports the problem.
    /// </summary>
    internal static RbfxApiResult DynamicNavigationMeshGetObstacleHandleByIndex(ulong navmeshHandle, int index, out ulong outObstacle)
    {
        outObstacle = 0;
        try
        {
            interopError_ = string.Empty;
            // index is a signed int, so negative values can be passed, and none are filtered here.
            return (RbfxApiResult)rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index(navmeshHandle, index, out outObstacle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the obstacle's id as a uint. This is a separate value from the ulong handle used to
    /// address the obstacle.
    /// </summary>
    internal static RbfxApiResult ObstacleGetObstacleId(ulong obstacleHandle, out uint outId)
    {
        outId = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_get_obstacle_id(obstacleHandle, out outId);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns the node handle linked to the obstacle, preset to 0 for the failure paths.
    /// </summary>
    internal static RbfxApiResult ObstacleGetNodeHandle(ulong obstacleHandle, out ulong outNodeHandle)
    {
        outNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_obstacle_get_node_handle(obstacleHandle, out outNodeHandle);
        }
        catch (DllNotFoundException ex)
        {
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
