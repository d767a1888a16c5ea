/*
 * Holds the data a garment bake passes around: progress reports, collision walls, a buffer the
 * native engine fills with live frames, and a disposable that cancels a token source. A Wall
 * filters and optionally rewinds its bake's triangles in Tris, then ToExtra or ToExtra2 hands
 * them, with positions, frames and margin, to the native bridge.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using RbfxMauiHost.Native;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    public sealed partial record Garment;


    public sealed record Progress(string Stage, int Done, int Total, bool Finishing = false);


    /// <summary>Collision mesh for a bake; <see cref="Tris"/> keeps only the triangles
    /// whose three vertices are all in <see cref="OnlyVertex"/>, and reverses them when flipped.</summary>
    public sealed record Wall(BakeData Bake, bool Flip, bool[]? OnlyVertex, float MarginCm = -1f)
    {
        public int[]? Ready { get; init; }
        public Task? Done { get; init; }
        public LiveSink? Sink { get; init; }

        internal uint[] Tris()
        {
            var tris = new List<uint>(Bake.Indices.Length);
            for (int t = 0; t < Bake.TriangleCount; t++)
            {
                uint a = Bake.Indices[t * 3];
                uint b = Bake.Indices[t * 3 + 1];
                uint c = Bake.Indices[t * 3 + 2];
                // OnlyVertex is indexed by vertex number, so it must cover every index in
                // Bake.Indices or the lookup throws.
                if (OnlyVertex is not null && !(OnlyVertex[a] && OnlyVertex[b] && OnlyVertex[c]))
                    continue;
                // Swapping b and c reverses the winding, so the triangle (0,1,2) becomes (0,2,1)
                // and the face points the other way.
                if (Flip)
                {
                    tris.Add(a);
                    tris.Add(c);
                    tris.Add(b);
                }
                else
                {
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                }
            }
            return tris.ToArray();
        }

        internal RbfxBridge.ClothBakeExtra ToExtra() =>
            new RbfxBridge.ClothBakeExtra(Bake.Positions, Bake.Frames, Bake.Verts, Tris(), MarginCm);

        /// <summary>
        /// Same as ToExtra, but also passes Ready.
        /// </summary>
        internal RbfxBridge.ClothBakeExtra2 ToExtra2() =>
            new RbfxBridge.ClothBakeExtra2(Bake.Positions, Bake.Frames, Bake.Verts, Tris(), MarginCm, Ready);
    }


    public sealed class LiveSink
    {
        readonly int[] _points;
        public LiveSink(int floats)
        {
            // A one-element array lets callers share and update the count by reference.
            _points = new int[1];
            Out = new float[floats];
        }
        public float[] Out { get; }
        public int[] Progress => _points;
        /// <summary>
        /// Completing this never runs awaiting code inline on the completing thread.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<int> ResumeFrame { get; } =
            new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    }


    sealed class Stopper : IDisposable
    {
        readonly CancellationTokenSource _cts;
        public Stopper(CancellationTokenSource cts) => _cts = cts;
        public void Dispose()
        {
            // Cancels before disposing, so holders of the token see cancellation first.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
