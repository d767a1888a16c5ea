/*
 * Wraps one native cloth bake call that can start at frame 0 or continue from saved solver state.
 * ClothBakeMotion3 checks the array sizes first. It then pins every managed buffer through Pin
 * into one shared handle list and copies the sides and resume descriptions into unmanaged blocks
 * of raw addresses. Finally it calls rbfx_cloth_bake_motion3 and releases everything in finally. A
 * missing library or entry point becomes NotImplemented, with the exception text left in
 * LastError. Resume is the caller-facing shape, and ResumeNative, SidesNative and ExtraNative are
 * the flat copies the native side reads.
 */
using System.Runtime.InteropServices;
using RbfxMauiHost.Native;
using static RbfxMauiHost.Native.RbfxBridge;

namespace NorroRia.Bake;

/// <summary>
/// The bridge's resume-capable surface: the same cloth bake, but
/// per-substep out-of-range flags are kept, and a bake can continue from
/// saved solver state instead of starting again at frame 0.
/// </summary>
internal static class BakeResumeNative
{
    private const string DllName = "rbfx_maui_bridge";

    /// <summary>Resume window.  State is the solver buffer handed back by
    /// the last bake; nulls start the bake at frame 0 exactly as before.</summary>
    public sealed class Resume
    {
        public int FirstFrame { get; init; }
        public float[]? State { get; init; }
        /// <summary>and the matching flag snapshot</summary>
        public byte[]? Crossing { get; init; }
        public bool AnyCrossing { get; init; }
        /// <summary>substeps between solver checkpoints (0 = none)</summary>
        public int CheckpointEvery { get; init; }
        /// <summary>[count*Verts*3] solver world positions at substep end</summary>
        public float[]? Checkpoints { get; init; }
        /// <summary>[count*Verts] per substep out-of-range flags</summary>
        public byte[]? CheckpointCrossing { get; init; }
        /// <summary>[count] per checkpoint crossing summary</summary>
        public int[]? CheckpointAny { get; init; }
        /// <summary>Optional substep trace output (null = none).</summary>
        public string? TracePath { get; init; }
        /// <summary>Trace window, inclusive; TraceTo &lt; 0 = through the end.</summary>
        public int TraceFrom { get; init; }
        public int TraceTo { get; init; } = -1;
    }

    /// <summary>
    /// StructureToPtr copies this byte for byte, so the field order and types define the block
    /// native code reads. Each nint is the address of a pinned array, or zero when the managed
    /// array was null.
    /// </summary>
    private struct ResumeNative
    {
        public int FirstFrame;
        public nint State;
        public nint Crossing;
        public int AnyCrossing;
        public int CheckpointEvery;
        public nint Checkpoints;
        public nint CheckpointCrossing;
        public nint CheckpointAny;
        /// <summary>UTF-8 bytes with a trailing NUL, or null</summary>
        public nint TracePath;
        public int TraceFrom;
        public int TraceTo;
    }

    /// <summary>
    /// Count is the length of Vertices, which validation has already matched to Sides.
    /// TriangleCount is 0 whenever TriangleSigns is null, and then the pointer is 0 too.
    /// </summary>
    private struct SidesNative
    {
        public nint Vertices, Sides;
        public uint Count;
        public float Margin, Window, Slack, MaxStep;
        public int EverySubsteps;
        public nint TriangleSigns;
        public uint TriangleCount;
        public int Nearest;
        public float CrossWindow;
        /// <summary>see ClothBakeSides.Subframes</summary>
        public int Subframes;
    }

    /// <summary>
    /// Passed as elements of a marshaled array, one per extra driver. TriCount is the index count
    /// divided by 3, and Ready is 0 when the managed array is null or empty.
    /// </summary>
    private struct ExtraNative
    {
        public nint Positions;
        public int Frames, Verts;
        public nint Tris;
        public uint TriCount;
        public float Margin;
        public nint Ready;
    }

    /// <summary>
    /// Cleared just before each native call and set only when the library or entry point cannot be
    /// found; an InvalidArgument return leaves it unchanged.
    /// </summary>
    public static string LastError { get; private set; } = string.Empty;

    /// <summary>
    /// Cloth bake with, in addition:
    ///  * cloth sides to recompute per substep;
    ///  * a resume window, so a bake can continue without re-simulating
    ///    the frames already done.
    /// </summary>
    public static RbfxApiResult ClothBakeMotion3(
        ClothBakeSettings settings,
        float[] restXyz, uint[] clothIndices, float[] setupXyz, float[] startXyz,
        uint[] pins, float[] tetherMax,
        float[] bodyXyz, uint[] bodyIndices, int[] bodySkinIndices, float[] bodySkinWeights,
        int[] clothSkinIndices, float[] clothSkinWeights,
        int boneCount, int frames, float[] poses,
        IReadOnlyList<ClothBakeExtra2> extras, ClothBakeSides? sides,
        float[] outXyz, out ClothBakeStats2 stats, int[]? progress, int[]? cancel,
        Resume resume)
    {
        // Assigned first so the out parameter is set on every early return.
        stats = default;
        int clothVerts = restXyz.Length / 3, bodyVerts = bodyXyz.Length / 3;
        // Checks array sizes against the vertex counts. With 100 cloth vertices, restXyz and
        // startXyz must hold 300 floats, each skin array 400 entries, and outXyz at least frames ×
        // 300. Resuming past frame 0 needs State of at least 600 floats, six per vertex. setupXyz
        // and tetherMax may be null even though their parameters are typed non-null.
        if (clothVerts == 0 || restXyz.Length % 3 != 0 || clothIndices.Length % 3 != 0 ||
            startXyz.Length != restXyz.Length || (setupXyz is not null && setupXyz.Length != restXyz.Length) ||
            (tetherMax is not null && tetherMax.Length != clothVerts) ||
            bodyXyz.Length % 3 != 0 || bodyIndices.Length % 3 != 0 ||
            bodySkinIndices.Length != bodyVerts * 4 || bodySkinWeights.Length != bodyVerts * 4 ||
            clothSkinIndices.Length != clothVerts * 4 || clothSkinWeights.Length != clothVerts * 4 ||
            boneCount <= 0 || frames <= 0 || poses.Length < frames * boneCount * 12 ||
            outXyz.Length < frames * clothVerts * 3 ||
            (sides is not null && sides.Vertices.Length != sides.Sides.Length) ||
            (resume.FirstFrame > 0 && (resume.State is null || resume.State.Length < clothVerts * 6)))
        {
            return RbfxApiResult.InvalidArgument;
        }

        // everything that must stay rooted while native code holds the
        // pointers: pin every managed array for the duration of the call,
        // and marshal the struct that mixes in raw addresses by hand.
        var pinned = new List<GCHandle>();
        // Both start at zero so finally frees only the blocks that were actually allocated.
        nint sidesPtr = nint.Zero, resumePtr = 0;
        try
        {
            var drivers = new ExtraNative[extras.Count];
            // Early returns inside this loop still pass through finally, so handles pinned for
            // earlier extras are released.
            for (int d = 0; d < extras.Count; d++)
            {
                var e = extras[d];
                // For example, Frames 10 and Verts 50 need at least 1500 position floats; the
                // triangle indices must come in whole triples.
                if (e.Positions.Length < e.Frames * e.Verts * 3 || e.Tris.Length % 3 != 0)
                    return RbfxApiResult.InvalidArgument;
                drivers[d] = new ExtraNative
                {
                    Positions = Pin(e.Positions, pinned), Frames = e.Frames, Verts = e.Verts,
                    Tris = Pin(e.Tris, pinned), TriCount = (uint)(e.Tris.Length / 3), Margin = e.Margin,
                    Ready = e.Ready is { Length: > 0 } r ? Pin(e.Ready, pinned) : nint.Zero,
                };
            }

            if (sides is not null)
            {
                var s = new SidesNative
                {
                    Vertices = Pin(sides.Vertices, pinned), Sides = Pin(sides.Sides, pinned),
                    Count = (uint)sides.Vertices.Length, Margin = sides.Margin,
                    Window = sides.Window, Slack = sides.Slack, MaxStep = sides.MaxStep,
                    EverySubsteps = sides.EverySubsteps,
                    TriangleSigns = sides.TriangleSigns is { Length: > 0 } tr ? Pin(tr, pinned) : 0,
                    TriangleCount = (uint)(sides.TriangleSigns?.Length ?? 0),
                    Nearest = sides.Nearest, CrossWindow = sides.CrossWindow, Subframes = sides.Subframes,
                };
                // This block holds copies of pinned addresses and is freed in finally after the
                // call. fDeleteOld is false because the memory is fresh and holds no earlier
                // structure.
                sidesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SidesNative>());
                Marshal.StructureToPtr(s, sidesPtr, false);
            }

            // The native side receives a NUL-terminated UTF-8 buffer, pinned like the other
            // arrays, rather than a marshaled string.
            var traceBytes = resume.TracePath is null
                ? null
                : System.Text.Encoding.UTF8.GetBytes(resume.TracePath + '\0');
            // Pin maps each null array to zero, so every absent resume buffer arrives as a null
            // pointer, and a FirstFrame of 0 with nulls runs a full bake.
            var resumeNative = new ResumeNative
            {
                FirstFrame = resume.FirstFrame,
                State = Pin(resume.State, pinned), Crossing = Pin(resume.Crossing, pinned),
                AnyCrossing = resume.AnyCrossing ? 1 : 0,
                CheckpointEvery = resume.CheckpointEvery,
                Checkpoints = Pin(resume.Checkpoints, pinned),
                CheckpointCrossing = Pin(resume.CheckpointCrossing, pinned),
                CheckpointAny = Pin(resume.CheckpointAny, pinned),
                TracePath = Pin(traceBytes, pinned),
                TraceFrom = resume.TraceFrom, TraceTo = resume.TraceTo,
            };
            resumePtr = Marshal.AllocHGlobal(Marshal.SizeOf<ResumeNative>());
            Marshal.StructureToPtr(resumeNative, resumePtr, false);

            LastError = string.Empty;
            // Empty pins and extras are passed as null instead of zero-length arrays. outXyz goes
            // in as a pinned address, so native writes land straight in the caller's array.
            // progress is In/Out so counter updates are copied back, while cancel is only read.
            return (RbfxApiResult)rbfx_cloth_bake_motion3(ref settings,
                (uint)clothVerts, restXyz, (uint)clothIndices.Length, clothIndices,
                setupXyz, startXyz, (uint)pins.Length, pins.Length > 0 ? pins : null, tetherMax,
                (uint)bodyVerts, bodyXyz, (uint)bodyIndices.Length, bodyIndices,
                bodySkinIndices, bodySkinWeights, clothSkinIndices, clothSkinWeights,
                (uint)boneCount, frames, poses,
                (uint)drivers.Length, drivers.Length > 0 ? drivers : null,
                sidesPtr, Pin(outXyz, pinned), out stats, progress, cancel, resumePtr);
        }
        catch (DllNotFoundException e)
        {
            LastError = e.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException e)
        {
            LastError = e.Message;
            return RbfxApiResult.NotImplemented;
        }
        finally
        {
            // Runs after the native call returns, so every pointer handed over is valid only for
            // the duration of that call.
            if (sidesPtr != nint.Zero) Marshal.FreeHGlobal(sidesPtr);
            if (resumePtr != nint.Zero) Marshal.FreeHGlobal(resumePtr);
            foreach (var h in pinned) h.Free();
        }
    }

    /// <summary>
    /// Pins the array and records its handle in keep so the caller can free every handle in one
    /// place. A null array yields zero without allocating a handle.
    /// </summary>
    private static nint Pin(Array? a, List<GCHandle> keep)
    {
        if (a is null) return nint.Zero;
        var h = GCHandle.Alloc(a, GCHandleType.Pinned);
        keep.Add(h);
        return h.AddrOfPinnedObject();
    }

    /// <summary>
    /// The argument order and types here define the native call's ABI, so they must stay in step
    /// with the bridge library's export.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rbfx_cloth_bake_motion3(
        ref ClothBakeSettings settings,
        uint clothVerts, [In] float[] restXyz,
        uint clothIndexCount, [In] uint[] clothIndices,
        [In] float[] setupXyz, [In] float[] startXyz,
        uint pinCount, [In] uint[] pins,
        [In] float[] tetherMax,
        uint bodyVerts, [In] float[] bodyXyz,
        uint bodyIndexCount, [In] uint[] bodyIndices,
        [In] int[] bodySkinIndices, [In] float[] bodySkinWeights,
        [In] int[] clothSkinIndices, [In] float[] clothSkinWeights,
        uint boneCount, int frames, [In] float[] poses,
        uint extraCount, [In] ExtraNative[]? extras,
        nint sides,
        nint outXyz, out ClothBakeStats2 outStats,
        [In, Out] int[]? progress, [In] int[]? cancel, nint resume);
}
