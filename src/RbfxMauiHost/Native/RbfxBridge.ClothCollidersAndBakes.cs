/*
 * Wraps native cloth entry points in managed methods that check arguments, call the native
 * function and return its result code. A missing native library or a missing export becomes
 * NotImplemented instead of an exception. Each call clears the shared interopError_ text just
 * before the native call and stores the exception message there on a load failure, so the text
 * describes the latest call that got that far. Handle-based methods act on an existing cloth
 * handle and reject a zero handle before any native work. The bake methods take flat xyz float
 * arrays, triangle index lists and four-per-vertex skin data, and fill a buffer the caller
 * supplies; the motion bakes pin the arrays inside their extras and sides inputs for the length of
 * the call.
 */
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Places one capsule collider by its start and end points. A zero handle returns
    /// InvalidArgument without touching interopError_, so after such a rejection that field still
    /// holds whatever an earlier call left. capsuleIndex is passed through without a range check.
    /// </summary>
    public static RbfxApiResult ClothSetCapsuleTransform(ulong handle, uint capsuleIndex, RbfxVector3 start, RbfxVector3 end)
    {
        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            // Cleared before the call so that a successful call leaves no stale message from an
            // earlier load failure.
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_capsule_transform(handle, capsuleIndex, start, end);
        }
        catch (DllNotFoundException ex)
        {
            // A missing library and a missing export both map to NotImplemented, so the method
            // returns a result instead of throwing when the simulator is absent. Any other
            // exception is not caught here and reaches the caller.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Removes every capsule collider on the handle. Only the handle is checked, and the native
    /// result code is returned as it is.
    /// </summary>
    public static RbfxApiResult ClothClearCapsuleColliders(ulong handle)
    {
        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_clear_capsule_colliders(handle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Either replaces the mesh collider or clears it, depending on which arrays are given. A
    /// negative skinMargin is rejected, while zero is accepted.
    /// </summary>
    public static RbfxApiResult ClothSetMeshCollider(ulong handle, RbfxVector3[]? vertices, uint[]? indices, float skinMargin)
    {
        if (handle == 0 || skinMargin < 0f)
        {
            return RbfxApiResult.InvalidArgument;
        }

        // Passing both arrays as null is the clear request. A set request needs non-empty vertices
        // and a non-empty index list whose length divides by three. For example, 4 vertices with 6
        // indices (two triangles) is a set, and 4 vertices with 5 indices is rejected. One null
        // array beside a non-null one, or empty arrays, fit neither case and are rejected.
        var clear = vertices is null && indices is null;
        var set = vertices is { Length: > 0 } && indices is { Length: > 0 } && indices.Length % 3 == 0;
        if (!clear && !set)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            // Both counts are element counts, not triangle counts. Null arrays go through with
            // count zero, which is how the clear request reaches native code.
            return (RbfxApiResult)rbfx_cloth_set_mesh_collider(
                handle,
                vertices,
                (uint)(vertices?.Length ?? 0),
                indices,
                (uint)(indices?.Length ?? 0),
                skinMargin);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// outIndex is zeroed first, so it holds 0 after any rejection or load failure; only a
    /// completed native call overwrites it. particleIndex is not range-checked here.
    /// </summary>
    public static RbfxApiResult ClothAddTether(ulong handle, uint particleIndex, RbfxVector3 target, float maxDistance, out uint outIndex)
    {
        outIndex = 0;
        if (handle == 0 || maxDistance < 0f)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_add_tether(handle, particleIndex, target, maxDistance, out outIndex);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Moves the target of one tether, chosen by index. The index, such as one returned by
    /// ClothAddTether, is passed through unchecked.
    /// </summary>
    public static RbfxApiResult ClothSetTetherTarget(ulong handle, uint tetherIndex, RbfxVector3 target)
    {
        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_set_tether_target(handle, tetherIndex, target);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Removes all tethers on the handle. Only the zero handle is rejected before the native call.
    /// </summary>
    public static RbfxApiResult ClothClearTethers(ulong handle)
    {
        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_clear_tethers(handle);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Every output is zeroed before validation, so a rejected handle or a missing library yields
    /// zero statistics. overStrainThreshold is passed to native code without any check.
    /// </summary>
    public static RbfxApiResult ClothGetStrainStats(
        ulong handle,
        float overStrainThreshold,
        out float averageStrain,
        out float maxStrain,
        out uint constraintCount,
        out uint overStretchedCount)
    {
        averageStrain = 0f;
        maxStrain = 0f;
        constraintCount = 0;
        overStretchedCount = 0;

        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_strain_stats(
                handle,
                overStrainThreshold,
                out averageStrain,
                out maxStrain,
                out constraintCount,
                out overStretchedCount);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Returns a pair of particle indices with their positions and a rest length. Each output
    /// defaults to zero or a default vector when the call is rejected or cannot run.
    /// </summary>
    public static RbfxApiResult ClothGetWorstStrainParticle(
        ulong handle,
        out float maxStrain,
        out uint particle0,
        out uint particle1,
        out RbfxVector3 particle0Position,
        out RbfxVector3 particle1Position,
        out float restLength)
    {
        maxStrain = 0f;
        particle0 = 0;
        particle1 = 0;
        particle0Position = new RbfxVector3();
        particle1Position = new RbfxVector3();
        restLength = 0f;

        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_worst_strain_particle(
                handle,
                out maxStrain,
                out particle0,
                out particle1,
                out particle0Position,
                out particle1Position,
                out restLength);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Counters and penetration depths start at zero and stay that way unless the native call
    /// completes.
    /// </summary>
    public static RbfxApiResult ClothGetMeshCollisionStats(
        ulong handle,
        out uint testedCount,
        out uint noCandidateCount,
        out uint insideCount,
        out float averagePenetrationDepth,
        out float maxPenetrationDepth)
    {
        testedCount = 0;
        noCandidateCount = 0;
        insideCount = 0;
        averagePenetrationDepth = 0f;
        maxPenetrationDepth = 0f;

        if (handle == 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_get_mesh_collision_stats(
                handle,
                out testedCount,
                out noCandidateCount,
                out insideCount,
                out averagePenetrationDepth,
                out maxPenetrationDepth);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same validation and call sequence as ClothBakeMotion. It adds an optional Ready array for
    /// each extra mesh and an optional sides block that travels to native code as a raw pointer. It
    /// returns ClothBakeStats2 instead of ClothBakeStats.
    /// </summary>
    public static RbfxApiResult ClothBakeMotion2(
        ClothBakeSettings settings,
        float[] restXyz,
        uint[] clothIndices,
        float[]? setupXyz,
        float[] startXyz,
        uint[] pins,
        float[]? tetherMax,
        float[] bodyXyz,
        uint[] bodyIndices,
        int[] bodySkinIndices,
        float[] bodySkinWeights,
        int[] clothSkinIndices,
        float[] clothSkinWeights,
        int boneCount,
        int frames,
        float[] poses,
        IReadOnlyList<ClothBakeExtra2> extras,
        ClothBakeSides? sides,
        float[] outXyz,
        out ClothBakeStats2 stats,
        int[]? progress = null,
        int[]? cancel = null)
    {
        stats = default;
        // Sizes come from the flat arrays. A restXyz of 300 floats gives 100 particles, and a
        // bodyXyz of 30 floats gives 10 body vertices, so the body skin arrays must then hold
        // exactly 40 entries and the cloth skin arrays exactly 400.
        var particleCount = restXyz.Length / 3;
        var bodyVertexCount = bodyXyz.Length / 3;
        // poses must hold at least 12 floats per bone per frame, and outXyz at least three floats
        // per particle per frame. With 2 frames, 5 bones and 100 particles that means at least 120
        // pose floats and 600 output floats; longer buffers pass. Index values in pins and
        // clothIndices are not range-checked.
        if (particleCount == 0 || restXyz.Length % 3 != 0 || clothIndices.Length % 3 != 0 ||
            startXyz.Length != restXyz.Length || (setupXyz is not null && setupXyz.Length != restXyz.Length) ||
            (tetherMax is not null && tetherMax.Length != particleCount) ||
            bodyXyz.Length % 3 != 0 || bodyIndices.Length % 3 != 0 ||
            bodySkinIndices.Length != bodyVertexCount * 4 ||
            bodySkinWeights.Length != bodyVertexCount * 4 ||
            clothSkinIndices.Length != particleCount * 4 ||
            clothSkinWeights.Length != particleCount * 4 ||
            boneCount <= 0 || frames <= 0 ||
            poses.Length < frames * boneCount * 12 ||
            outXyz.Length < frames * particleCount * 3 ||
            (sides is not null && sides.Vertices.Length != sides.Sides.Length))
        {
            return RbfxApiResult.InvalidArgument;
        }

        // Collects every GCHandle so the finally block can release them all. This includes handles
        // pinned before an invalid later extra causes an early return from inside the try.
        var pinned = new List<GCHandle>();
        // Stays zero when no sides block is given, and zero is then the pointer native code
        // receives.
        var sidesPtr = IntPtr.Zero;
        try
        {
            var extraNative = new ClothBakeExtra2Native[extras.Count];
            for (var i = 0; i < extras.Count; i++)
            {
                var x = extras[i];
                // Each extra must supply at least Frames × Verts × 3 position floats; for example,
                // 10 frames of 50 vertices needs 1500. Ready is not checked against any size.
                if (x.Positions.Length < x.Frames * x.Verts * 3 || x.Tris.Length % 3 != 0)
                {
                    return RbfxApiResult.InvalidArgument;
                }

                // Pinning keeps each array at a fixed address while native code reads it through
                // the struct array. Each handle lives until the finally block.
                var positions = GCHandle.Alloc(x.Positions, GCHandleType.Pinned);
                pinned.Add(positions);
                var tris = GCHandle.Alloc(x.Tris, GCHandleType.Pinned);
                pinned.Add(tris);
                var ready = IntPtr.Zero;
                // A null or empty Ready array is sent as a null pointer instead of being pinned.
                if (x.Ready is { Length: > 0 })
                {
                    var readyHandle = GCHandle.Alloc(x.Ready, GCHandleType.Pinned);
                    pinned.Add(readyHandle);
                    ready = readyHandle.AddrOfPinnedObject();
                }
                // TriCount is derived from the index list; 12 indices give 4 triangles.
                extraNative[i] = new ClothBakeExtra2Native
                {
                    Positions = positions.AddrOfPinnedObject(),
                    Frames = x.Frames,
                    Verts = x.Verts,
                    Tris = tris.AddrOfPinnedObject(),
                    TriCount = (uint)(x.Tris.Length / 3),
                    Margin = x.Margin,
                    Ready = ready
                };
            }

            // Vertices and Sides were already checked to be the same length, so Count describes
            // both arrays.
            if (sides is not null)
            {
                var bodyVertices = GCHandle.Alloc(sides.Vertices, GCHandleType.Pinned);
                pinned.Add(bodyVertices);
                var bodySides = GCHandle.Alloc(sides.Sides, GCHandleType.Pinned);
                pinned.Add(bodySides);
                var triangleSigns = IntPtr.Zero;
                uint triangleCount = 0;
                // TriangleSigns is optional. When it is absent or empty, the pointer and
                // TriangleCount both stay zero; otherwise its length becomes TriangleCount
                // directly.
                if (sides.TriangleSigns is { Length: > 0 } signs)
                {
                    var signs_handle = GCHandle.Alloc(signs, GCHandleType.Pinned);
                    pinned.Add(signs_handle);
                    triangleSigns = signs_handle.AddrOfPinnedObject();
                    triangleCount = (uint)signs.Length;
                }
                var sidesParams = new ClothBakeSidesNative
                {
                    Vertices = bodyVertices.AddrOfPinnedObject(),
                    Sides = bodySides.AddrOfPinnedObject(),
                    Count = (uint)sides.Vertices.Length,
                    Margin = sides.Margin,
                    Window = sides.Window,
                    Slack = sides.Slack,
                    MaxStep = sides.MaxStep,
                    EverySubsteps = sides.EverySubsteps,
                    TriangleSigns = triangleSigns,
                    TriangleCount = triangleCount,
                    Nearest = sides.Nearest,
                    CrossWindow = sides.CrossWindow,
                    Subframes = sides.Subframes
                };
                // The struct is copied into unmanaged memory because native code takes it by
                // pointer. fDeleteOld is false because the block is freshly allocated and holds
                // nothing to release.
                sidesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<ClothBakeSidesNative>());
                Marshal.StructureToPtr(sidesParams, sidesPtr, false);
            }

            interopError_ = string.Empty;
            // Empty pins and empty extras are sent as null pointers with count zero. setupXyz and
            // tetherMax pass null when omitted. The progress and cancel arrays are passed through
            // as given.
            return (RbfxApiResult)rbfx_cloth_bake_motion2(
                ref settings,
                (uint)particleCount,
                restXyz,
                (uint)clothIndices.Length,
                clothIndices,
                setupXyz,
                startXyz,
                (uint)pins.Length,
                pins.Length != 0 ? pins : null,
                tetherMax,
                (uint)bodyVertexCount,
                bodyXyz,
                (uint)bodyIndices.Length,
                bodyIndices,
                bodySkinIndices,
                bodySkinWeights,
                clothSkinIndices,
                clothSkinWeights,
                (uint)boneCount,
                frames,
                poses,
                (uint)extraNative.Length,
                extraNative.Length != 0 ? extraNative : null,
                sidesPtr,
                outXyz,
                out stats,
                progress,
                cancel);
        }
        catch (DllNotFoundException ex)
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
            // Runs on every exit path: success, an invalid extra, a caught load failure or an
            // uncaught exception. The unmanaged sides block is freed only when it was allocated.
            if (sidesPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(sidesPtr);
            }

            foreach (var pin in pinned)
            {
                pin.Free();
            }
        }
    }

    /// <summary>
    /// Produces a single settled frame, so outXyz needs only as many floats as restXyz, unlike the
    /// motion bakes. startXyz may be null. maxFrames and settleCm are passed unchecked, and netCm
    /// and framesUsed stay zero on rejection or load failure. Only top-level arrays are involved,
    /// so nothing is pinned by hand.
    /// </summary>
    public static RbfxApiResult ClothBakeSettle(
        ClothBakeSettings settings,
        float[] restXyz,
        uint[] clothIndices,
        float[]? startXyz,
        uint[] pins,
        float[] bodyXyz,
        uint[] bodyIndices,
        int maxFrames,
        float settleCm,
        float[] outXyz,
        out float netCm,
        out int framesUsed,
        int[]? progress = null,
        int[]? cancel = null)
    {
        netCm = 0f;
        framesUsed = 0;
        if (restXyz.Length == 0 || restXyz.Length % 3 != 0 || clothIndices.Length % 3 != 0 ||
            outXyz.Length < restXyz.Length || (startXyz is not null && startXyz.Length != restXyz.Length) ||
            bodyXyz.Length % 3 != 0 || bodyIndices.Length % 3 != 0)
        {
            return RbfxApiResult.InvalidArgument;
        }

        try
        {
            interopError_ = string.Empty;
            // Particle and body vertex counts are given in triples, while the index counts are raw
            // entry counts.
            return (RbfxApiResult)rbfx_cloth_bake_settle(
                ref settings,
                (uint)(restXyz.Length / 3),
                restXyz,
                (uint)clothIndices.Length,
                clothIndices,
                startXyz,
                (uint)pins.Length,
                pins.Length != 0 ? pins : null,
                (uint)(bodyXyz.Length / 3),
                bodyXyz,
                (uint)bodyIndices.Length,
                bodyIndices,
                maxFrames,
                settleCm,
                outXyz,
                out netCm,
                out framesUsed,
                progress,
                cancel);
        }
        catch (DllNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Bakes cloth over an animated body frame by frame into outXyz, at three floats per particle
    /// per frame. It uses the same size rules as ClothBakeMotion2, without the sides check.
    /// </summary>
    public static RbfxApiResult ClothBakeMotion(
        ClothBakeSettings settings,
        float[] restXyz,
        uint[] clothIndices,
        float[]? setupXyz,
        float[] startXyz,
        uint[] pins,
        float[]? tetherMax,
        float[] bodyXyz,
        uint[] bodyIndices,
        int[] bodySkinIndices,
        float[] bodySkinWeights,
        int[] clothSkinIndices,
        float[] clothSkinWeights,
        int boneCount,
        int frames,
        float[] poses,
        IReadOnlyList<ClothBakeExtra> extras,
        float[] outXyz,
        out ClothBakeStats stats,
        int[]? progress = null,
        int[]? cancel = null)
    {
        stats = default;
        var particleCount = restXyz.Length / 3;
        var bodyVertexCount = bodyXyz.Length / 3;
        if (particleCount == 0 || restXyz.Length % 3 != 0 || clothIndices.Length % 3 != 0 ||
            startXyz.Length != restXyz.Length || (setupXyz is not null && setupXyz.Length != restXyz.Length) ||
            (tetherMax is not null && tetherMax.Length != particleCount) ||
            bodyXyz.Length % 3 != 0 || bodyIndices.Length % 3 != 0 ||
            bodySkinIndices.Length != bodyVertexCount * 4 ||
            bodySkinWeights.Length != bodyVertexCount * 4 ||
            clothSkinIndices.Length != particleCount * 4 ||
            clothSkinWeights.Length != particleCount * 4 ||
            boneCount <= 0 || frames <= 0 ||
            poses.Length < frames * boneCount * 12 ||
            outXyz.Length < frames * particleCount * 3)
        {
            return RbfxApiResult.InvalidArgument;
        }

        // Extras may be empty.
        var pinned = new List<GCHandle>();
        try
        {
            // Built even when there are no extras; an empty array is then sent as a null pointer.
            var extraNative = new ClothBakeExtraNative[extras.Count];
            for (var i = 0; i < extras.Count; i++)
            {
                var x = extras[i];
                if (x.Positions.Length < x.Frames * x.Verts * 3 || x.Tris.Length % 3 != 0)
                {
                    return RbfxApiResult.InvalidArgument;
                }

                var positions = GCHandle.Alloc(x.Positions, GCHandleType.Pinned);
                pinned.Add(positions);
                var tris = GCHandle.Alloc(x.Tris, GCHandleType.Pinned);
                pinned.Add(tris);
                extraNative[i] = new ClothBakeExtraNative
                {
                    Positions = positions.AddrOfPinnedObject(),
                    Frames = x.Frames,
                    Verts = x.Verts,
                    Tris = tris.AddrOfPinnedObject(),
                    TriCount = (uint)(x.Tris.Length / 3),
                    Margin = x.Margin
                };
            }

            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_cloth_bake_motion(
                ref settings,
                (uint)particleCount,
                restXyz,
                (uint)clothIndices.Length,
                clothIndices,
                setupXyz,
                startXyz,
                (uint)pins.Length,
                pins.Length != 0 ? pins : null,
                tetherMax,
                (uint)bodyVertexCount,
                bodyXyz,
                (uint)bodyIndices.Length,
                bodyIndices,
                bodySkinIndices,
                bodySkinWeights,
                clothSkinIndices,
                clothSkinWeights,
                (uint)boneCount,
                frames,
                poses,
                (uint)extraNative.Length,
                extraNative.Length != 0 ? extraNative : null,
                outXyz,
                out stats,
                progress,
                cancel);
        }
        catch (DllNotFoundException ex)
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
            // Unpins every array pinned for the extras, whether the call succeeded, rejected an
            // extra or threw.
            foreach (var pin in pinned)
            {
                pin.Free();
            }
        }
    }

    /// <summary>
    /// Positions is a flat array of at least Frames × Verts × 3 floats, and Tris is a flat triangle
    /// index list. The bake methods check both sizes before pinning.
    /// </summary>
    public sealed record ClothBakeExtra(float[] Positions, int Frames, int Verts, uint[] Tris, float Margin);

    public sealed partial record ClothBakeSides(
        uint[] Vertices,
        sbyte[] Sides,
        float Margin,
        float Window,
        float Slack,
        float MaxStep,
        int EverySubsteps,
        sbyte[]? TriangleSigns = null,
        int Nearest = 3,
        float CrossWindow = -1f,
        int Subframes = 1);
}
