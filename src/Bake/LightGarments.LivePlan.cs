/*
 * Holds a prepared plan for baking garments onto a posed body, and the evaluator that plan creates
 * for each worker. LivePlan holds the data for each garment: rest shape, skinning, optional
 * sleeve, puff and hanging data. It also holds arm and hand proxies, tuck steps between garment
 * pairs and hand groups. AfterLoad has to run on a restored plan before any evaluation. BakeAll
 * splits the frames into chunks, gives each chunk its own LightLive, evaluates every frame and
 * gathers each garment's output into one flat array. LightLive keeps the scratch buffers and the
 * figures from the last frame, which HangNote turns into a readable summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace NorroRia.Bake;
public static partial class LightGarments
{
    public sealed partial record Stats;

    public sealed record BodyMesh(float[] Xyz, uint[] Indices, int[] SkinIndices, float[] SkinWeights, bool[] ArmVertex)
    {
        /// <summary>
        /// Defaults to an empty array, so a mesh built without arm parts reports zero length rather
        /// than null.
        /// </summary>
        public sbyte[] ArmPart { get; init; } = [];

        /// <summary>頂点ごとの法線・接線（3 つずつ）と UV（2 つずつ）。持たない体の網では空。</summary>
        public float[] Normals { get; init; } = [];
        public float[] Tangents { get; init; } = [];
        public float[] Uvs { get; init; } = [];

        /// <summary>体の一部（腕など）を、骨で動かす服として扱う形。torso の点を胴とみなす。</summary>
        public static GarmentBaker.Garment AsGarment(float[] xyz, uint[] tris, bool[] torso) => new(new GarmentSimInput
        {
            BodyId = "", GarmentId = "body", RestXyz = xyz, StartXyz = xyz, SimIndices = tris, Pins = [], Settings = new(0, 0, 0, 0, false, false, 0),
            HangsFree = false, TorsoVertex = torso, TorsoOrSleeveVertex = torso, Diagnostics = "", MotionPins = [],
        }, xyz, 0, 0, [], [], tris, "");
    }
    public sealed record RestStage(Dictionary<string, float[]> Rest, Dictionary<string, int[]> SkinIdx, Dictionary<string, float[]> SkinW, List<string> Notes, GarmentBaker.Garment Bottom, GarmentBaker.Garment Inner, GarmentBaker.Garment Outer, GarmentBaker.Garment OnePiece);

    public sealed class LivePlan
    {
        public required GarmentPlan[] Garments;
        public ArmPlan? Arm, Hands;
        public required TuckStep[] Tucks;
        public required int BoneCount;
        public double BuildSeconds, MsPerFrame, SkinMs, ArmMs, TuckMs, HangMs;
        public HandGroup[] HandGroups = [];
        public string Note = "";
        /// <summary>
        /// Compares ids with ordinal equality and returns -1 when no garment matches.
        /// </summary>
        public int IndexOf(string id) => Array.FindIndex(Garments, g => g.Id == id);

        /// <summary>
        /// Each call allocates a fresh evaluator with its own buffers, so evaluators never share
        /// mutable state.
        /// </summary>
        public LightLive NewLive() => new(this);

        /// <summary>
        /// Reattaches the profile outputs of the chest and arm puff pushes and relinks each
        /// garment's tiers using its bodice vertex count.
        /// </summary>
        public void AfterLoad()
        {
            foreach (var g in Garments)
            {
                if (g.PuffPush is { } pp) pp.ProfOut = ChestFrameProf;
                foreach (var ap in g.PuffArmPush) ap.ProfOut = ArmFrameProf;
                g.Garment.Tiers?.RelinkAfterLoad(g.Garment.Input.BodiceVertexCount);
            }
        }

        /// <summary>
        /// Builds a one-frame bake of the A-pose: frame count 1, lead-in 0, a step of 1/60 s, and a
        /// cloned A-pose array so changes to the result never reach the plan.
        /// </summary>
        public Dictionary<string, BakeData> APoseBakes() => Garments.ToDictionary(g => g.Id,
            g => new BakeData((float[])g.APose.Clone(), 1, 0, g.Verts, 1f / 60, g.DrawIndices), StringComparer.Ordinal);

        public Dictionary<string, BakeData> BakeAll(BodyPoses poses, int threads = 0)
        {
            // The matrix array stores 12 floats per bone per frame, so frame f starts at f*B*12.
            var F = poses.Frames;
            var B = poses.BoneCount;
            // The size is computed in long so that large F*Verts*3 products do not overflow int.
            var pos = Garments.ToDictionary(g => g.Id,
                                            g => new float[(long)F * g.Verts * 3],
                                            StringComparer.Ordinal);
            // When no thread count is given, uses the processor count capped at 8 and never below
            // 1.
            int T = threads > 0 ? threads : Math.Max(1, Math.Min(8, Environment.ProcessorCount));
            // Aims for about four chunks per thread to balance the load. Example: F=100, T=8 gives
            // chunk=(100+31)/32=4 and chunks=(100+3)/4=25.
            int chunk = Math.Max(1, (F + T * 4 - 1) / (T * 4));
            int chunks = (F + chunk - 1) / chunk;
            System.Threading.Tasks.Parallel.For(0, chunks,
                new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = T }, ci =>
            {
                // Each chunk gets its own evaluator because the workspaces inside LightLive are
                // mutable and must not be shared across threads.
                var w = NewLive();
                int hi = Math.Min(F, (ci + 1) * chunk);
                for (int f = ci * chunk; f < hi; f++)
                {
                    // Evaluate overwrites Out for every frame, so each garment's result is copied
                    // into its slot in pos at once.
                    w.Evaluate(poses.Matrices, f * B * 12);
                    for (int gi = 0; gi < Garments.Length; gi++)
                        Array.Copy(w.Out[gi], 0, pos[Garments[gi].Id], (long)f * Garments[gi].Verts * 3, Garments[gi].Verts * 3);
                }
            });
            // Writes a dump only when the directory is set. The layout is frame count, bone count,
            // lead-in, dt, the F*B*12 matrix floats and the garment count. For each garment it
            // then writes the id as a length-prefixed string, the vertex count, its positions, the
            // index count and the indices.
            var dumpDir = HangingBones.DumpDirForLive;
            if (dumpDir != null)
            {
                using var bw = new BinaryWriter(File.Create(Path.Combine(dumpDir, "bake.bin")));
                bw.Write(F); bw.Write(B); bw.Write(poses.LeadIn); bw.Write(poses.Dt);
                foreach (float v in poses.Matrices.AsSpan(0, F * B * 12)) bw.Write(v);
                bw.Write(Garments.Length);
                foreach (var g in Garments)
                {
                    bw.Write(g.Id); bw.Write(g.Verts);
                    foreach (float v in pos[g.Id]) bw.Write(v);
                    bw.Write(g.DrawIndices.Length);
                    foreach (uint i in g.DrawIndices) bw.Write(i);
                }
            }
            // The pos arrays are handed to the results as they are, without copying.
            return Garments.ToDictionary(g => g.Id,
                g => new BakeData(pos[g.Id], F, poses.LeadIn, g.Verts, poses.Dt, g.DrawIndices), StringComparer.Ordinal);
        }

        /// <summary>
        /// Rest stores packed xyz triples, and Verts derives the vertex count from it. The nullable
        /// members stay null for garments that have no such step.
        /// </summary>
        public sealed class GarmentPlan
        {
            public required string Id;
            public required GarmentBaker.Garment Garment;
            public required float[] Rest;
            public required int[] Idx;
            public required float[] W;
            public required uint[] DrawIndices;
            public bool[]? Sleeve;
            public sbyte[]? Side;
            public float[]? Shrink;
            public TuckInside.Prepared? ArmPush;
            public bool Cuff;
            public int[][]? NbS;
            public HangingBones? Hang;
            public TuckInside.Prepared? PuffPush;
            public ArmPlan? PuffBody;
            public int Verts => Rest.Length / 3;
            public float[] APose = [];
            public PuffSleeve.Fitted[] Puffs = [];
            public TuckInside.Prepared[] PuffArmPush = [];
            public ArmPlan[] PuffArmBody = [];
            public int[][] PuffArmSub = [];
            public int[] PuffMap = [];
            public int[] PuffOuterMap = [];
        }

        /// <summary>
        /// A skinned proxy point set with triangles and part labels; Count is Rest.Length/3.
        /// </summary>
        public sealed class ArmPlan
        {
            public required float[] Rest;
            public required int[] Idx;
            public required float[] W;
            public required uint[] Tris;
            public required sbyte[] Part;
            public int Count => Rest.Length / 3;
        }

        public sealed class TuckStep
        {
            public required int Inner;
            public required int Outer;
            public required TuckInside.Prepared Prep;
            public bool Radial;
            public bool[]? CoverTorso;
            public int FirstMovable;
            public float? AboveCm;
            public int[][]? Nb;
        }

        public sealed class HandGroup
        {
            public required ArmPlan Pts;
            public required float[] Center;
            public required int[] CIdx;
            public required float[] CW;
            public required float Radius;
            public required string Name;
        }
    }
    public sealed partial class LightLive
    {
        public LivePlan Plan { get; }
        /// <summary>
        /// One position buffer per garment, reused and overwritten on every Evaluate.
        /// </summary>
        public readonly float[][] Out;
        public NorroRia.Rbfx.ElbowCorrective.Applier? ElbowFix;
        readonly float[]? _arm;
        readonly float[][]? _hands;
        readonly TuckInside.Workspace?[]? _armWs, _armWs2;
        readonly TuckInside.Workspace[]? _tuckWs;
        readonly float[][]? _pre;
        readonly HangingBones.State?[]? _hang;
        readonly bool _armNeeded;
        readonly TuckInside.Workspace?[]? _puffWs;
        readonly float[][]? _puffBody, _puffBuf;
        readonly TuckInside.Workspace[][]? _puffArmWs;                   // [衣装][腕段]
        readonly float[][][]? _puffArmBody, _puffArmBuf;
        readonly bool[][][]? _puffArmHitSub;
        readonly float[][]? _puffPre;
        readonly bool[][]? _puffMark;
        readonly float[][]? _puffFirst;
        readonly bool[][]? _puffArmHit;
        readonly bool[][]? _puffNew;
        public int LastPuffGuarded;
        /// <summary>
        /// ThreadStatic scratch buffer shared by every instance running on the same thread; it
        /// starts as null on each new thread.
        /// </summary>
        [ThreadStatic] static bool[]? _puffNewTmp;
        public int LastPuffArmMoved;
        public float LastPuffArmWorstCm;
        readonly bool[][]? _puffPushed;
        readonly System.Numerics.Vector3[][]? _puffDir;
        public readonly float[][] PuffBaseNow;
        readonly float[][]? _puffSq;
        readonly float[][]? _tierDisp;
        readonly bool[][]? _tierMoved;
        public int LastPuffMoved;
        public float LastPuffWorstCm;
        public int LastPuffSquashed;
        public float LastPuffSquashMaxCm;
        public double LastMs, LastSkinMs, LastArmMs, LastTuckMs, LastHangMs;
        internal Action<string, float[]>? StageHook;
        /// <summary>
        /// StageHook must be set before Snap is called; nothing here checks it for null.
        /// </summary>
        void Snap(string name, float[] a) => StageHook!.Invoke(name, a);
        internal float[] ArmNow => _arm!;
        /// <summary>
        /// Reads Out, so it describes the last evaluated frame. It lists only garments with hanging
        /// bones or tiers, with the entries joined by a full-width slash.
        /// </summary>
        public string HangNote => string.Join("／", Plan.Garments
            .Select((g, i) => (g, i)).Where(x => x.g.Hang != null || x.g.Garment.Tiers != null)
            .Select(x =>
            {
                // Falls back to a fixed label when the garment has no hanging bones.
                var diag = x.g.Hang?.Diag ?? "揺れ骨なし";
                var tz = x.g.Garment.Tiers;
                // The hand-push part appears only when HandMode is not "0", and the ribbon part
                // depends on whether LastSquashK is below 1. The puff fold check uses a 60°
                // threshold and indexes _puffPushed by garment, so that array must exist whenever
                // tiers have puffs.
                var outsiders = tz == null ? "" : "・" + tz.Diagnose(Out[x.Item2]) +
                    (x.g.Hang is { } hb ? $"・脚の外へ押した裾の縁飾りの頂点 {hb.LastExtraPushed}（最大 {hb.LastExtraMaxCm:0.00}cm）" +
                        (HangingBones.HandMode != "0" ? $"・手の外へ押した段と縁飾りの頂点 {hb.LastHandPushed}（最大 {hb.LastHandMaxCm:0.00}cm）" : "") : "") +
                    (tz.Ornaments != null
                        ? (LastSquashK < 1f ? $"・手でリボンを縮めた {LastSquashK:0.00} 倍（{LastSquashAt}）" : "・手でリボンを縮めていない")
                        : "") +
                    (tz.Puffs.Length == 0 ? "" :
                        "・パフの折れ（60° 超の継ぎ目／最大）" +
                        string.Join("／", tz.Puffs.Select(p => { var f = p.FoldDiagnose(Out[x.Item2], 60f, _puffPushed![x.Item2], tz.Puffs[0].First, null, null); return $"{p.Name} {f.over} 本・{f.maxdeg:0}°（{f.where}）"; })) +
                        (x.g.PuffPush is { } pp ? $"・ならした {pp.LastSmoothed} 点（ならす前からの動き 最大 {pp.LastSmoothDriftCm:0.00}cm）" : ""));
                // Each entry is the garment id followed by its diagnostics.
                return $"{x.g.Id}：{diag}{outsiders}";
            }));
    }
}
