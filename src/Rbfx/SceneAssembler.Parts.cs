/*
 * The records SceneAssembler keeps for each drawn part it owns: baked and live cloth meshes,
 * head shells, card sets, the mouth interior and its GPU parts, the gaze rig read from the rest
 * pose, and the prep a two-step body swap hands from PrepareBodySwapAsync to CommitBodySwap.
 * Each part holds the native handles it must release and the buffers its per-frame write reuses.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using NorroRia.Appearance;
using NorroRia.Morph;
using NorroRia.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>焼いた布（と座った形を骨で運ぶ布）1 枚分。</summary>
    private sealed class BakedGarment
    {
        public ulong Node, Mesh, BackNode, BackMesh, Material, BackMaterial;
        public string Id = "";
        public NorroRia.Bake.BakeData Bake = null!;
        public RbfxVector3[] Buffer = Array.Empty<RbfxVector3>();
        /// <summary>骨で運ぶ時の静止の形（x,y,z）と 4 影響の骨と重み。運ばない布では null。</summary>
        public float[]? HeldRest;
        public int[]? HeldIdx;
        public float[]? HeldW;
        public float[]? HeldScratch;
    }

    /// <summary>毎フレーム書き換える軽い布の網 1 つ（部品・細部・線を含む）。</summary>
    private sealed class LiveGarment
    {
        public string Id = "";
        /// <summary>プランの何番目の服か（_live.Out の添字）。</summary>
        public int Index;
        public ulong Node, Mesh, BackNode, BackMesh, Material, BackMaterial;
        public RbfxVector3[] Buffer = Array.Empty<RbfxVector3>();
        /// <summary>網の頂点 i が服の出力の何番目の頂点か。null なら同じ番号。</summary>
        public int[]? Map;
        public uint[] Indices = Array.Empty<uint>();
        public string Label = "";
        public int? Layer;
        public bool Textured;
        public bool FixedColor;
        public string? FabricKey;
        /// <summary>上着の細部・ズボンの線。Shade は服の色に掛ける濃さ。</summary>
        public bool Detail;
        public float Shade = 1f;
        public int DetailSet;
    }

    /// <summary>体に沿わせた殻 1 つ。</summary>
    private sealed class ShellOnBody
    {
        public string ItemId = "";
        public ulong Node, Mesh, BackNode, BackMesh, Model;
        public float[] Rest = Array.Empty<float>();
        public int[] Idx = Array.Empty<int>();
        public float[] W = Array.Empty<float>();
        public float[] Scratch = Array.Empty<float>();
        public RbfxVector3[] Buffer = Array.Empty<RbfxVector3>();
        public uint[] Tri = Array.Empty<uint>();
        public bool NearFace;
        public bool HasSole;
        public double HeelTiltDeg;
        public bool Opaque;
    }

    /// <summary>顔のカード（まつげなど）の一組。</summary>
    private sealed class CardsOnBody
    {
        public string ItemId = "";
        public FaceCardsBuilder Builder = null!;
        public ulong Node, Mesh;
        public RbfxVector3[] Buffer = Array.Empty<RbfxVector3>();
        /// <summary>体のモーフのうちカードが持つもの（名前と体のモーフ番号）。</summary>
        public (string, uint)[] Morphs = Array.Empty<(string, uint)>();
        public Dictionary<string, float> Weights = new(StringComparer.Ordinal);
    }

    /// <summary>歯と口の中。</summary>
    private sealed class MouthOnBody
    {
        public MouthParts Parts = null!;
        public FaceCardsRig Rig = null!;
        public MouthPartGpu[] Gpu = Array.Empty<MouthPartGpu>();
        public string SeamNote = "";
        public (string Name, uint Geometry)[] Morphs = Array.Empty<(string, uint)>();
        /// <summary>Morphs を引いた時のモーフの一覧（差し替わったら引き直す）。</summary>
        public List<string>? MorphsFrom;
        public Dictionary<string, float> Weights = new(StringComparer.Ordinal);
    }

    /// <summary>口の部品 1 つの動的メッシュ。</summary>
    private sealed class MouthPartGpu
    {
        public MouthParts.Part Part = null!;
        /// <summary>まとめた部品の元と、その最初の頂点。まとめていなければ null。</summary>
        public (MouthParts.Part src, int first)[]? Sources;
        public ulong Node, Mesh, Material, Model;
        public int[] Idx = Array.Empty<int>();
        public float[] W = Array.Empty<float>();
        public float[] Scratch = Array.Empty<float>();
        public RbfxVector3[] Buffer = Array.Empty<RbfxVector3>();
        public int TeethFirst, TeethCount;
        public bool Uploaded;
    }

    /// <summary>視線を向ける骨と、静止の向き・目の位置・正面。</summary>
    private sealed record GazeRigData(
        ulong Spine, ulong Neck, ulong Head,
        Q4 NeckRest, Q4 HeadRest, D3 HeadOffset, D3 EyeLocal, D3 FrontHead, D3 FrontSpine);

    /// <summary>体の差し替えの手順 1 の結果。CommitBodySwap がメインスレッドで使う。</summary>
    public sealed record BodySwapPrep(
        BodyMeshLoader.BodyPattern Pattern,
        FaceDataStore.FaceData? Face,
        string SeedPath,
        string MdlPath,
        string? FaceXml,
        EarAttacher.Inputs EarInputs,
        string FaceNote,
        string WorkDir,
        string? WigGlb,
        (string Src, string Dst, string Note)? WigPush,
        bool HeadShapeChanges,
        long PrepareMs,
        FaceMeshSource? FaceSource,
        long MdlMs,
        ulong FaceMaterial,
        ulong BodyMaterial,
        long MaterialMs,
        long WigConvMs,
        Dictionary<string, (Vector3 Worldcm, string How)>? EarPlan);

    /// <summary>表と裏の材質に色を塗り、塗れた数を n に足す。</summary>
    private static void ApplyColorPair(ulong front, ulong back, (float R, float G, float B) color, ref int n)
    {
        var count = new CountScope { n = n };
        ApplyColor(front, back, color, ref count);
        n = count.n;
    }

    /// <summary>柄の材質の地色と帯の色を書き換え、書けたら n に足す。</summary>
    private static void ApplyTexturedColor(ulong material, (float R, float G, float B) srgb,
        (float R, float G, float B) ribbon, ref int n)
    {
        var count = new CountScope { n = n };
        ApplyDressParameters(material, srgb, ribbon, ref count);
        n = count.n;
    }

    /// <summary>Depth buffers and lookups shared by the rasterizer callbacks of SkirtGapDiag.</summary>
    private sealed partial class DepthGrid
    {
        public int width, height;
        public float[] bodyDepth = Array.Empty<float>(), clothDepth = Array.Empty<float>(), otherDepth = Array.Empty<float>();
        public int[] bodyTri = Array.Empty<int>(), clothId = Array.Empty<int>();
        public sbyte[] clothSign = Array.Empty<sbyte>();
        /// <summary>The body's triangle list and the assembler whose skin weights name the bones.</summary>
        public uint[] idx = Array.Empty<uint>();
        public SceneAssembler owner = null!;
        public List<string> labels = new();
        public Dictionary<int, string> boneCache = new();
    }
}
