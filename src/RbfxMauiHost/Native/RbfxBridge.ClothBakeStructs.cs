/*
 * Declares the data shapes passed between managed code and the native engine for cloth baking and
 * mesh queries. The private sequential structs follow the native memory layout, with raw pointers
 * plus explicit counts. The public records and structs give callers managed arrays and plain
 * fields. Stats and settings are plain value structs that the native side can fill or read.
 */
using System.Runtime.InteropServices;

namespace RbfxMauiHost.Native
{
    internal static partial class RbfxBridge
    {
        // ---- Structs ----

        [StructLayout(LayoutKind.Sequential)]
        private struct ClothBakeExtraNative
        {
            /// <summary>
            /// Pointer to unmanaged position data; the struct only carries the address, so whatever
            /// memory it refers to must stay valid while native code reads it.
            /// </summary>
            public IntPtr Positions;
            public int Frames;
            public int Verts;
            public IntPtr Tris;
            public uint TriCount;
            public float Margin;
        }

        public sealed partial record ClothBakeSides
        {
        }

        /// <summary>
        /// Managed form of ClothBakeExtra2Native: arrays stand in for the Positions, Tris and Ready
        /// pointers, and the native form carries a separate TriCount.
        /// </summary>
        public sealed record ClothBakeExtra2(
            float[] Positions,
            int Frames, int Verts,
            uint[] Tris,
            float Margin,
            int[] Ready);

        /// <summary>
        /// Field order must match the native struct exactly, because sequential layout maps each
        /// field by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClothBakeExtra2Native
        {
            public IntPtr Positions;
            public int Frames;
            public int Verts;
            public IntPtr Tris;
            public uint TriCount;
            public float Margin;
            public IntPtr Ready;
        }

        /// <summary>
        /// Blittable mirror of a native parameter block; reordering, adding or resizing a field
        /// shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ClothBakeSidesNative
        {
            public IntPtr Vertices;
            public IntPtr Sides;
            public uint   Count;
            public float  Margin;
            public float  Window;
            public float  Slack;
            public float  MaxStep;
            public int    EverySubsteps;
            public IntPtr TriangleSigns;
            public uint   TriangleCount;
            public int    Nearest;
            public float  CrossWindow;
            public int    Subframes;
        }

        // ---- Clean C# surface ----

        public enum RbfxIndexFormat { Uint16 = 0, Uint32 = 1 }

        /// <summary>
        /// Filled by GeometryDataGetInfo; the scene helpers use it only for logging and to decide
        /// whether to read UVs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RbfxMeshDataInfo
        {
            public uint VertexCount;
            public uint IndexCount;
            public uint UvChannelCount;
            public int  IndexFormat;  // 0 = uint16, 1 = uint32
        }

        /// <summary>
        /// Structs default to sequential layout in C#, so this can be embedded in ClothBakeStats2
        /// without an explicit attribute.
        /// </summary>
        public struct ClothBakeStats
        {
            public int Frames;
            public double TotalMs;
            public double SkinMs;
            public double ColliderMs;
            public double StepMs;
            public uint WorstInside; public int WorstInsideFrame;
            public float WorstDepthCm; public int WorstDepthFrame;
            public float WorstStrain; public int WorstStrainFrame;
            public float LastStrain;
        }

        public struct ClothBakeStats2
        {
            /// <summary>
            /// Base comes first, so ClothBakeStats2 begins with the same bytes as a ClothBakeStats.
            /// </summary>
            public ClothBakeStats Base;
            public double SelfTrianglesMs;
            public double ConstraintsMs;
            public double TethersMs;
            public double SelfParticlesMs;
            public double MeshMs;
            public double BodySidesMs;
            public double PredictMs;
            public double WaitMs;
            public uint   SidePairsMax;
            public uint   SideCrossedWorst;
            public int    SideCrossedWorstFrame;
            public int    Reserved;
            public ulong  SideContacts;
            public ulong  SideCrossed;
        }

        public struct ClothBakeSettings
        {
            public float BodyMargin;
            public float Damping;
            public float BendAlpha;
            public float SelfCollision;
            public int   SelfTriangles;
            public int   SelfOriented;
            public float GravityCm;
            public float StepDt;
            public int   Iterations;
            public int   Threads;
        }
    }
}
