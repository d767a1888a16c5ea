/*
 * Wraps native engine entry points so the app can read and swap materials on static and animated
 * models, read mesh geometry through short-lived data handles, build dynamic meshes and drive a
 * cloth simulation. Every wrapper follows the same shape: it sets out parameters to defaults,
 * rejects zero handles or bad arrays with InvalidArgument, clears the shared interopError_ text,
 * calls the native function and casts its integer result to RbfxApiResult. A missing library or
 * entry point is caught, its message kept in interopError_, and reported as NotImplemented, while
 * any other exception reaches the caller. Handles come paired with a release call, and geometry
 * reads must happen between a GetGeometryDataHandle call and GeometryDataRelease.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    // ── Material swap on models ──────────────────────────────────

    internal static RbfxApiResult StaticModelGetStateSnapshot(
        ulong componentHandle,
        out string modelPath,
        out RbfxStaticModelStateSnapshot snapshot)
    {
        // Outputs get defined values before anything can fail, so on every error path the caller
        // sees an empty path and a default snapshot.
        modelPath = string.Empty;
        snapshot = default;

        // Starting at zero lets the finally block tell whether the allocation ever happened; if
        // AllocHGlobal itself throws, nothing is freed.
        nint ptr = IntPtr.Zero;
        try
        {
            // interopError_ is cleared on entry so that afterwards it only holds a message
            // produced by this call.
            interopError_ = string.Empty;
            // The model path comes back through a 512-byte unmanaged buffer, and the same number
            // is passed to the native side as that buffer's capacity.
            ptr = Marshal.AllocHGlobal(512);
            var err = (RbfxApiResult)rbfx_static_model_get_state_snapshot(
                componentHandle, ptr, 512, out var native);
            // On a non-Ok result the outputs keep their defaults and the native code is returned
            // unchanged; the finally block still frees the buffer.
            if (err != RbfxApiResult.Ok)
                return err;

            // PtrToStringUTF8 reads up to the first zero byte, and the null-coalesce keeps
            // modelPath non-null.
            modelPath = Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
            // The native struct stores flags as integers; any nonzero value becomes true here, so
            // the snapshot exposes real booleans while counts, view mask and LOD bias are copied
            // as they are.
            snapshot = new RbfxStaticModelStateSnapshot(
                native.GeometryCount,
                native.CastShadows != 0,
                native.ViewMask,
                native.LodBias,
                native.Occluder != 0,
                native.Occludee != 0);
            return RbfxApiResult.Ok;
        }
        catch (DllNotFoundException ex)
        {
            // Only a missing library or a missing entry point is turned into NotImplemented; the
            // exception text is kept for diagnostics.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        finally
        {
            // Runs on success, on an error return and after a caught exception alike, so the
            // unmanaged buffer is freed exactly once on every path.
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Sends a list of material handles in one native call. When geometryIndices is given, its i-th
    /// entry travels with the i-th handle; when it is null, a null array goes to native code and
    /// only the handles are sent.
    /// </summary>
    internal static RbfxApiResult StaticModelSetMaterialBatch(
        ulong componentHandle,
        IReadOnlyList<ulong> materialHandles,
        IReadOnlyList<uint>? geometryIndices = null)
    {
        // Validation happens before any copy or native call and returns InvalidArgument without
        // touching interopError_.
        if (materialHandles is null) return RbfxApiResult.InvalidArgument;
        // The native call receives a single count, handlesArray.Length, for both arrays, so the
        // index list must be exactly as long; for example 3 handles with 2 indices is rejected.
        if (geometryIndices is not null && geometryIndices.Count != materialHandles.Count)
            return RbfxApiResult.InvalidArgument;

        // Copied into arrays because the interop call takes arrays, not IReadOnlyList; an empty
        // list gives a zero-length array and a count of 0.
        var handlesArray = new ulong[materialHandles.Count];
        for (int i = 0; i < materialHandles.Count; i++)
            handlesArray[i] = materialHandles[i];

        uint[]? indicesArray = null;
        if (geometryIndices is not null)
        {
            indicesArray = new uint[geometryIndices.Count];
            for (int i = 0; i < geometryIndices.Count; i++)
                indicesArray[i] = geometryIndices[i];
        }

        try
        {
            interopError_ = string.Empty;
            // The native integer result is cast directly, so whatever code the native side returns
            // reaches the caller.
            return (RbfxApiResult)rbfx_static_model_set_material_batch(
                componentHandle, handlesArray, indicesArray, (uint)handlesArray.Length);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same flow as StaticModelGetStateSnapshot, including the 512-byte path buffer, but the
    /// snapshot also carries bone count, morph count and an animation LOD bias.
    /// </summary>
    internal static RbfxApiResult AnimatedModelGetStateSnapshot(
        ulong componentHandle,
        out string modelPath,
        out RbfxAnimatedModelStateSnapshot snapshot)
    {
        modelPath = string.Empty;
        snapshot = default;

        nint ptr = IntPtr.Zero;
        try
        {
            interopError_ = string.Empty;
            ptr = Marshal.AllocHGlobal(512);
            var err = (RbfxApiResult)rbfx_animated_model_get_state_snapshot(
                componentHandle, ptr, 512, out var native);
            if (err != RbfxApiResult.Ok)
                return err;

            modelPath = Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
            // As with the static snapshot, CastShadows, Occluder and Occludee become true for any
            // nonzero native value; the other fields are copied unchanged.
            snapshot = new RbfxAnimatedModelStateSnapshot(
                native.GeometryCount,
                native.BoneCount,
                native.MorphCount,
                native.CastShadows != 0,
                native.ViewMask,
                native.LodBias,
                native.AnimationLodBias,
                native.Occluder != 0,
                native.Occludee != 0);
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
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Mirrors StaticModelSetMaterialBatch: slotIndices pairs by position with materialHandles,
    /// must match its length, and may be null.
    /// </summary>
    internal static RbfxApiResult AnimatedModelSetMaterialBatch(
        ulong componentHandle,
        IReadOnlyList<ulong> materialHandles,
        IReadOnlyList<uint>? slotIndices = null)
    {
        if (materialHandles is null) return RbfxApiResult.InvalidArgument;
        if (slotIndices is not null && slotIndices.Count != materialHandles.Count)
            return RbfxApiResult.InvalidArgument;

        var handlesArray = new ulong[materialHandles.Count];
        for (int i = 0; i < materialHandles.Count; i++)
            handlesArray[i] = materialHandles[i];

        uint[]? indicesArray = null;
        if (slotIndices is not null)
        {
            indicesArray = new uint[slotIndices.Count];
            for (int i = 0; i < slotIndices.Count; i++)
                indicesArray[i] = slotIndices[i];
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animated_model_set_material_batch(
                componentHandle, handlesArray, indicesArray, (uint)handlesArray.Length);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    // ── Geometry data-handle surface ─────────────────────────────

    /// <summary>
    /// Gets a geometry data handle for the given geometry
    /// index on a StaticModel component.  Pass the out-handle into the
    /// GeometryDataGetInfo/VertexPositions/UVs/Indices methods.
    /// Pair every successful call with GeometryDataRelease() when done.
    /// </summary>
    public static RbfxApiResult StaticModelGetGeometryDataHandle(
        ulong componentHandle,
        uint geometryIndex,
        out ulong outHandle)
    {
        // outHandle is zeroed first, so a rejected call or a missing library never leaves a stale
        // handle that could later be passed to GeometryDataRelease.
        outHandle = 0;
        // A zero component handle is rejected before reaching native code.
        if (componentHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            int r = rbfx_static_model_get_geometry_data_handle(
                componentHandle, geometryIndex, out ulong h);
            // The native out value is copied even on a non-Ok result, so callers should check the
            // returned code before using outHandle.
            outHandle = h;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Gets a geometry data handle for an AnimatedModel geometry index.</summary>
    public static RbfxApiResult AnimatedModelGetGeometryDataHandle(
        ulong componentHandle,
        uint geometryIndex,
        out ulong outHandle)
    {
        // Same contract as the StaticModel variant: check the result, then release the handle with
        // GeometryDataRelease when done.
        outHandle = 0;
        if (componentHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            int r = rbfx_animated_model_get_geometry_data_handle(
                componentHandle, geometryIndex, out ulong h);
            outHandle = h;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Reads vertex/index counts + topology + format flags from a geometry data handle.</summary>
    public static RbfxApiResult GeometryDataGetInfo(
        ulong geomHandle,
        out RbfxMeshDataInfo outInfo)
    {
        outInfo = default;
        if (geomHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            // The info struct supplies IndexCount and IndexFormat, which GeometryDataGetIndices
            // relies on to size its buffer.
            int r = rbfx_geometry_data_get_info(geomHandle, out RbfxMeshDataInfo info);
            outInfo = info;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Reads vertex positions. The required buffer size is queried first,
    /// then the positions actually written are returned.</summary>
    public static RbfxApiResult GeometryDataGetVertexPositions(
        ulong geomHandle,
        out List<RbfxVector3> outPositions)
    {
        // The output list is never null: it starts empty and is replaced only when the native fill
        // succeeds with at least one vertex.
        outPositions = new List<RbfxVector3>();
        if (geomHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            // Two-step read: ask how many positions exist, then allocate exactly that many and let
            // the native side fill them.
            var sizeResult = (RbfxApiResult)rbfx_geometry_data_query_vertex_positions_size(
                geomHandle, out uint needed);
            if (sizeResult != RbfxApiResult.Ok) return sizeResult;
            // A geometry with no vertices counts as success with an empty list, and the second
            // native call is skipped.
            if (needed == 0) return RbfxApiResult.Ok;

            var buffer = new RbfxVector3[needed];
            var fillResult = (RbfxApiResult)rbfx_geometry_data_get_vertex_positions(
                geomHandle, buffer, needed, out uint written);
            // Only the first written entries are copied, so if the native side fills fewer than it
            // reported, the list holds just those; for example needed 100 and written 98 gives 98
            // positions.
            if (fillResult == RbfxApiResult.Ok && written > 0)
            {
                outPositions = new List<RbfxVector3>((int)written);
                for (int i = 0; i < (int)written; i++) outPositions.Add(buffer[i]);
            }
            // A failed fill is returned with the list still empty.
            return fillResult;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Reads UV channel entries. Channel 0 = primary UVs, 1 = lightmap UVs.</summary>
    public static RbfxApiResult GeometryDataGetUVs(
        ulong geomHandle,
        uint uvChannel,
        out List<RbfxVector2> outUvs)
    {
        outUvs = new List<RbfxVector2>();
        if (geomHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            // uvChannel is passed to both the size query and the fill, so both refer to the same
            // channel.
            var sizeResult = (RbfxApiResult)rbfx_geometry_data_query_uv_size(
                geomHandle, uvChannel, out uint needed);
            if (sizeResult != RbfxApiResult.Ok) return sizeResult;
            // An empty channel is success with an empty list, as with positions.
            if (needed == 0) return RbfxApiResult.Ok;

            var buffer = new RbfxVector2[needed];
            var fillResult = (RbfxApiResult)rbfx_geometry_data_get_uvs(
                geomHandle, uvChannel, buffer, needed, out uint written);
            // Same copy rule as positions: the list holds only written entries and stays empty on
            // failure.
            if (fillResult == RbfxApiResult.Ok && written > 0)
            {
                outUvs = new List<RbfxVector2>((int)written);
                for (int i = 0; i < (int)written; i++) outUvs.Add(buffer[i]);
            }
            return fillResult;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Reads index buffer entries (uint32 normalised).</summary>
    public static RbfxApiResult GeometryDataGetIndices(
        ulong geomHandle,
        out List<uint> outIndices)
    {
        outIndices = new List<uint>();
        if (geomHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            // The index count and width come from GeometryDataGetInfo, which also resets
            // interopError_ and catches its own missing-library case, so a NotImplemented from it
            // is returned here.
            var infoResult = GeometryDataGetInfo(geomHandle, out RbfxMeshDataInfo info);
            if (infoResult != RbfxApiResult.Ok) return infoResult;
            if (info.IndexCount == 0) return RbfxApiResult.Ok;

            // Size the raw buffer by the index format: 2 bytes for uint16, 4 for uint32.
            uint byteCount;
            int elementBytes;
            // IndexFormat 0 means 16-bit indices and any other value is read as 32-bit. For
            // example IndexCount 6 needs 12 bytes with format 0 and 24 bytes with format 1.
            if (info.IndexFormat == (int)RbfxIndexFormat.Uint16) { elementBytes = 2; byteCount = info.IndexCount * (uint)elementBytes; }
            else                       { elementBytes = 4; byteCount = info.IndexCount * (uint)elementBytes; }

            var raw = new byte[byteCount];
            // The buffer is sized in bytes, while the capacity argument passed to native code is
            // IndexCount elements, not byteCount.
            var fillResult = (RbfxApiResult)rbfx_geometry_data_get_indices(
                geomHandle, raw, info.IndexCount, out uint written);
            if (fillResult == RbfxApiResult.Ok && written > 0)
            {
                // 16-bit path: written * 2 bytes are reinterpreted as ushorts and each is widened
                // to uint, so callers get uint indices whatever the stored format; 6 indices use
                // 12 bytes and yield six uint entries.
                if (info.IndexFormat == (int)RbfxIndexFormat.Uint16)
                {
                    var shorts = new ushort[written];
                    Buffer.BlockCopy(raw, 0, shorts, 0, (int)written * 2);
                    for (int i = 0; i < shorts.Length; i++) outIndices.Add(shorts[i]);
                }
                else
                {
                    // 32-bit path: the bytes are copied straight into uint values and wrapped in a
                    // new list.
                    var ints = new uint[written];
                    Buffer.BlockCopy(raw, 0, ints, 0, (int)written * 4);
                    outIndices = new List<uint>(ints);
                }
            }
            return fillResult;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>Releases a geometry data handle returned by a GetGeometryDataHandle method.</summary>
    public static RbfxApiResult GeometryDataRelease(ulong geomHandle)
    {
        // Releasing a zero handle is a no-op that reports Ok, so cleanup code can call this
        // unconditionally, even after a failed GetGeometryDataHandle.
        if (geomHandle == 0) return RbfxApiResult.Ok;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_geometry_data_release(geomHandle);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    // ── DynamicMesh ───────────────────────────────────────────────

    /// <summary>
    /// Creates a manually-built renderable mesh. The caller supplies positions
    /// separately (via DynamicMeshSetPositions), since multi-MB position arrays
    /// don't fit cleanly into the create-time signature.
    /// </summary>
    public static RbfxApiResult DynamicMeshCreate(
        uint vertexCount,
        uint[] indices,
        out ulong outHandle,
        float[]? uvs = null,
        bool withNormals = false)
    {
        outHandle = 0;
        // Rejects an empty mesh, a missing index array and any index count that isn't a whole
        // number of triangles; 6 indices pass, 7 fail.
        if (vertexCount == 0 || indices is null || indices.Length == 0 || indices.Length % 3 != 0)
            return RbfxApiResult.InvalidArgument;
        // UVs, when given, are flat u,v pairs with one pair per vertex, so vertexCount 4 needs
        // exactly 8 floats.
        if (uvs is not null && uvs.Length != vertexCount * 2u)
            return RbfxApiResult.InvalidArgument;

        try
        {
            interopError_ = string.Empty;
            // Dispatch to the lit create-with-normals variant when the caller
            // opts in; otherwise use the unlit path.
            int r;
            // Both native create calls take the same arguments and withNormals only picks which
            // one runs; a null uvs array goes with a count of 0.
            if (!withNormals)
            {
                r = rbfx_dynamic_mesh_create(
                    vertexCount, indices, (uint)indices.Length,
                    uvs, uvs is null ? 0u : (uint)uvs.Length, out ulong h);
                outHandle = h;
            }
            else
            {
                r = rbfx_dynamic_mesh_create_lit(
                    vertexCount, indices, (uint)indices.Length,
                    uvs, uvs is null ? 0u : (uint)uvs.Length, out ulong h);
                outHandle = h;
            }
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Positions are sent after DynamicMeshCreate, using the handle it returned; the wrapper checks
    /// only for a zero handle and a null array, and passes the array length as the count.
    /// </summary>
    public static RbfxApiResult DynamicMeshSetPositions(ulong handle, RbfxVector3[] positions)
    {
        if (handle == 0 || positions is null) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_dynamic_mesh_set_positions(
                handle, positions, (uint)positions.Length);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Both handles must be nonzero: the first comes from DynamicMeshCreate and componentHandle
    /// names the StaticModel component that receives the mesh.
    /// </summary>
    public static RbfxApiResult DynamicMeshAttachToStaticModel(
        ulong dynamicMeshHandle,
        ulong componentHandle)
    {
        if (dynamicMeshHandle == 0 || componentHandle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_dynamic_mesh_attach_to_static_model(
                dynamicMeshHandle, componentHandle);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Like the other release wrappers, a zero handle returns Ok without a native call.
    /// </summary>
    public static RbfxApiResult DynamicMeshRelease(ulong handle)
    {
        if (handle == 0) return RbfxApiResult.Ok;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_dynamic_mesh_release(handle);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    // ── Position-based cloth ──────────────────────────────────────

    public static RbfxApiResult ClothCreateRect(
        uint width, uint height, float spacing,
        RbfxVector3 origin, RbfxVector3 rightDir, RbfxVector3 downDir,
        out ulong outHandle)
    {
        // outHandle stays 0 when the arguments are rejected or the native library is missing.
        outHandle = 0;
        // The rectangle needs at least two particles along each side and a positive spacing, so a
        // 1-by-5 request or a spacing of 0 is rejected before native code runs; origin, rightDir
        // and downDir are passed on unchecked.
        if (width < 2 || height < 2 || spacing <= 0f)
            return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            int r = rbfx_cloth_create_rect(width, height, spacing, origin, rightDir, downDir, out ulong h);
            outHandle = h;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The flag crosses the native boundary as the integer 1 or 0, as in the other cloth setters.
    /// </summary>
    public static RbfxApiResult ClothSetSelfCollisionOriented(ulong handle, bool enabled)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_self_collision_oriented(handle, enabled ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The count is written by the native side through the out parameter and stays 0 when the
    /// handle is zero or the library is missing.
    /// </summary>
    public static RbfxApiResult ClothGetSelfCollisionCrossedContactCount(ulong handle, out uint outCount)
    {
        outCount = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_self_collision_crossed_contact_count(handle, out outCount);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    public static RbfxApiResult ClothSetSelfCollisionTriangleTest(ulong handle, bool enabled)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_self_collision_triangle_test(handle, enabled ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    public static RbfxApiResult ClothGetSelfCollisionTriangleContactCount(ulong handle, out uint count)
    {
        count = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_self_collision_triangle_contact_count(handle, out count);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The native call sets the distance and fills excludedPairs in the same step; the distance
    /// itself isn't range-checked here.
    /// </summary>
    public static RbfxApiResult ClothSetSelfCollisionDistance(
        ulong handle, float distance, out uint excludedPairs)
    {
        excludedPairs = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_self_collision_distance(handle, distance, out excludedPairs);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    public static RbfxApiResult ClothGetSelfCollisionPairCount(ulong handle, out uint count)
    {
        count = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_self_collision_pair_count(handle, out count);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// positions must be non-empty and its length is sent as the count; resetVelocity defaults to
    /// true and is passed as 1 or 0.
    /// </summary>
    public static RbfxApiResult ClothSetParticlePositions(
        ulong handle, RbfxVector3[] positions, bool resetVelocity = true)
    {
        if (handle == 0 || positions is null || positions.Length == 0)
            return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_particle_positions(
                handle, positions, (uint)positions.Length, resetVelocity ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    public static RbfxApiResult ClothSetCollisionPreservesVelocity(ulong handle, bool preserve)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_collision_preserves_velocity(handle, preserve ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    public static RbfxApiResult ClothSetDamping(ulong handle, float damping)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_damping(handle, damping);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The native call returns constraintCount through the out parameter while setting compliance;
    /// compliance isn't range-checked here.
    /// </summary>
    public static RbfxApiResult ClothSetBendCompliance(
        ulong handle, float compliance, out uint constraintCount)
    {
        constraintCount = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_bend_compliance(handle, compliance, out constraintCount);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Builds cloth from an arbitrary triangle mesh with the same triangle rule as
    /// DynamicMeshCreate: indices must be a nonzero multiple of 3 and vertices non-empty. Index
    /// values aren't compared with vertices.Length here.
    /// </summary>
    public static RbfxApiResult ClothCreateFromMesh(
        RbfxVector3[] vertices, uint[] indices, out ulong outHandle)
    {
        outHandle = 0;
        if (vertices is null || vertices.Length == 0 ||
            indices is null || indices.Length == 0 || (indices.Length % 3) != 0)
            return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            int r = rbfx_cloth_create_from_mesh(
                (uint)vertices.Length, vertices,
                (uint)indices.Length, indices,
                out ulong h);
            outHandle = h;
            return (RbfxApiResult)r;
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// particleIndex is passed on unchecked; only a zero handle is rejected.
    /// </summary>
    public static RbfxApiResult ClothSetParticleFixed(ulong handle, uint particleIndex, bool fixedFlag)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_particle_fixed(handle, particleIndex, fixedFlag ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// row is passed on unchecked; only a zero handle is rejected.
    /// </summary>
    public static RbfxApiResult ClothSetRowFixed(ulong handle, uint row, bool fixedFlag)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_row_fixed(handle, row, fixedFlag ? 1 : 0);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// dt, gravity, substeps and iterations go to native code as given; only the handle is
    /// validated.
    /// </summary>
    public static RbfxApiResult ClothStep(
        ulong handle, float dt, RbfxVector3 gravity, uint substeps, uint iterations)
    {
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_step(handle, dt, gravity, substeps, iterations);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Both counts are zeroed first; callers use them to size the arrays given to
    /// ClothGetParticlePositions and ClothGetTriangleIndices.
    /// </summary>
    public static RbfxApiResult ClothGetCounts(
        ulong handle, out uint particleCount, out uint indexCount)
    {
        particleCount = 0; indexCount = 0;
        if (handle == 0) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_counts(handle, out particleCount, out indexCount);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// The caller owns the buffer and its length is the capacity; written reports how many entries
    /// native code filled. A typical sequence is ClothGetCounts, allocate particleCount entries,
    /// then this call.
    /// </summary>
    public static RbfxApiResult ClothGetParticlePositions(
        ulong handle, RbfxVector3[] outPositions, out uint written)
    {
        written = 0;
        if (handle == 0 || outPositions is null) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_particle_positions(
                handle, outPositions, (uint)outPositions.Length, out written);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// Same buffer contract as ClothGetParticlePositions, with the array sized from the indexCount
    /// of ClothGetCounts.
    /// </summary>
    public static RbfxApiResult ClothGetTriangleIndices(
        ulong handle, uint[] outIndices, out uint written)
    {
        written = 0;
        if (handle == 0 || outIndices is null) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_triangle_indices(
                handle, outIndices, (uint)outIndices.Length, out written);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// A zero handle returns Ok without a native call, matching the other release wrappers.
    /// </summary>
    public static RbfxApiResult ClothRelease(ulong handle)
    {
        if (handle == 0) return RbfxApiResult.Ok;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_release(handle);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }

    /// <summary>
    /// radius must be positive; outIndex receives the native value and stays 0 when the call is
    /// rejected or the library is missing.
    /// </summary>
    public static RbfxApiResult ClothAddCapsuleCollider(
        ulong handle, RbfxVector3 start, RbfxVector3 end, float radius, out uint outIndex)
    {
        outIndex = 0;
        if (handle == 0 || radius <= 0f) return RbfxApiResult.InvalidArgument;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_add_capsule_collider(
                handle, start, end, radius, out outIndex);
        }
        catch (DllNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
        catch (EntryPointNotFoundException ex) { interopError_ = ex.Message; return RbfxApiResult.NotImplemented; }
    }
}
