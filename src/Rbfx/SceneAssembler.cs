/*
 * Assembles and tracks one actor's drawn parts in a live rbfx scene: the body node, garment,
 * shell, card and mouth nodes are kept together by PlaceAllActorNodes, and every created model
 * goes through TrackDrawn so BuildHidden can hide it and later restore its view mask. ComboShape
 * gathers the posed body, live garment vertices and the wig into one body-local snapshot for the
 * combo probe, caching data that is costly to derive. SnapBones and BonesMovedCm compare current
 * bone positions with snapshots taken at the last cloth or shell write, and ProbeBonesMoved
 * reports how far bones drifted for parts that are actually drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RbfxMauiHost.Native;
using Numerics = System.Numerics;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>
    /// Cached per-body part data for the probe, paired with the hidden-triangle array it was built
    /// from; ComboShape rebuilds it only when that array reference changes, not when its contents
    /// change.
    /// </summary>
    private Diagnostics.ComboProbe.BodyInfo? _comboInfo;
    private bool[]? _comboInfoHidden;
    /// <summary>
    /// Wig vertices from model submesh 0 with X negated, cached for the model handle stored in
    /// _comboWigModel; empty when the mesh read failed.
    /// </summary>
    private Numerics.Vector3[]? _comboWigLocal;
    private ulong _comboWigModel;
    /// <summary>
    /// Scene lengths are centimetres, so dividing by this converts to metres, e.g. 150 units → 1.5
    /// m.
    /// </summary>
    public const float UnitsPerMeter = 100f;
    private readonly string _name;
    private readonly Action<string> _log;
    /// <summary>
    /// The effective lift is this base value plus _groundExtraCm plus the optional sit lift, as
    /// summed by ActorLiftCm.
    /// </summary>
    private double _actorLiftCm;
    private double _groundExtraCm;
    private static readonly bool GroundLift;
    private double? _sitLiftCm;
    private bool _buildHidden;
    private int _clothWrites;
    private int _clothWritesAtCreate;
    private int _poseSerial;
    public static bool DrawProbeOn;
    private float[]? _clothWriteBones;
    private float[]? _shellWriteBones;
    private List<uint>? _bodyMdlIndices;
    private uint[]? _hiddenIndexScratch;
    private string? _headShapeKey;
    private Appearance.FaceMeshSource? _faceSource;
    private RbfxVector4? _savedFog;
    private RbfxVector4? _zoneDefaultAmbient;
    private (float, float)? _savedFogRange;
    private const float SetFogStartCm = 5000f;
    private const float SetFogEndCm = 6000f;
    private const float SetZoneHalfCm = 10000f;
    private const float BridgeZoneHalfCm = 1000f;
    private bool _zoneWidened;
    private static readonly string[]? ShadowFootBones;
    private const float ShadowBaseRadiusCm = 30f;
    private const float ShadowMarginUCm = 17f;
    private const float ShadowMarginVCm = 18f;
    private const float ShadowMinHalfVCm = 26f;
    private const float ShadowFadeLiftCm = 40f;
    private const float ShadowToeExtend = 0.6f;
    private ulong _shadowBodyNode;
    private float _shadowAnkleRestCm;
    private ulong _garmentMesh;
    private static readonly System.Threading.SemaphoreSlim? s_plainAlbedoGate;

    /// <summary>
    /// Returns null when there is no body pose, the pose and seed vertex counts differ, or the body
    /// node's world transform can't be read; note is non-null only when a cache was rebuilt or the
    /// counts mismatched.
    /// </summary>
    public Diagnostics.ComboProbe.Shape? ComboShape(string actor, out string? note)
    {
        note = null;
        // BodySkin is used only while BodyPose is present, so the Evaluate call below always has a
        // pose to run.
        var body = BodyPose is { } ? BodySkin : null;
        if (body is null) return null;
        if (_comboInfo is null || !ReferenceEquals(_comboInfoHidden, HiddenBodyTriangles))
        {
            _comboInfo = Diagnostics.ComboProbe.BodyInfo.From(body, HiddenBodyTriangles);
            _comboInfoHidden = HiddenBodyTriangles;
            // The rebuild note lists the vertex count, the triangle count (index count / 3), how
            // many triangles are hidden, and the vertex count per part, grouped and ordered by
            // part key.
            note = $"体 {body.VertexCount} 点・三角形 {body.Indices.Length / 3}（描かない {HiddenBodyTriangles?.Count(h => h) ?? 0}）・部位 " +
                   string.Join(" ", _comboInfo.VertexPart.GroupBy(p => p).OrderBy(g => g.Key).Select(g => $"{Diagnostics.ComboProbe.PartName(g.Key)} {g.Count()}"));
        }
        // The evaluated pose must have one position per seed vertex, since BodyInfo indexes
        // vertices by the seed's numbering.
        var body_pose = BodyPose.Evaluate();
        if (body_pose.Length != body.VertexCount)
        {
            note = $"体の頂点の数が合わない（姿勢 {body_pose.Length}・シード {body.VertexCount}）";
            return null;
        }
        // Both reads return 0 on success; any failure aborts the whole shape rather than mixing
        // frames.
        if (RbfxBridge.NodeGetWorldPosition(BodyNode, out var bp) != 0
            || RbfxBridge.NodeGetWorldRotation(BodyNode, out var br) != 0)
            return null;
        var bodyOrigin = new Numerics.Vector3(bp.X, bp.Y, bp.Z);
        var bodyRot = new Numerics.Quaternion(br.X, br.Y, br.Z, br.W);

        // The body positions are cloned so the shape does not share the array returned by
        // Evaluate.
        var shape = new Diagnostics.ComboProbe.Shape
        {
            Actor = actor,
            Info = _comboInfo,
            Body = (Numerics.Vector3[])body_pose.Clone(),
            BodyOrigin = bodyOrigin, BodyRotation = bodyRot,
        };

        var live = _live;
        if (live is not null)
        {
            // live.Out[k] holds the k-th planned garment's vertices as flat x,y,z floats in plan
            // order.
            for (int k = 0; k < live.Plan.Garments.Length; k++)
            {
                var gp = live.Plan.Garments[k];
                var o = live.Out[k];
                // Takes the smaller of the planned vertex count and the output buffer's vertex
                // count, so a short buffer yields fewer points instead of reading past its end.
                var n = Math.Min(gp.Verts, o.Length / 3);
                var p = new Numerics.Vector3[n];
                for (int i = 0; i < n; i++)
                    p[i] = new Numerics.Vector3(-o[i * 3], o[i * 3 + 1], o[i * 3 + 2]);
                // Edge data is cached per garment id and rebuilt only when that garment's vertex
                // count changes; it is derived from the A-pose when that array covers every vertex
                // (Verts × 3 floats), otherwise from the rest positions.
                if (!_comboEdges.TryGetValue(gp.Id, out var e) || e.Verts != gp.Verts)
                    _comboEdges[gp.Id] = e = (gp.Verts, Diagnostics.ComboProbe.EdgesOf(
                        gp.DrawIndices, gp.APose.Length >= gp.Verts * 3 ? gp.APose : gp.Rest));
                shape.Garments.Add(new Diagnostics.ComboProbe.Cloth { Id = gp.Id, P = p, Edges = e.Tris });
            }
        }

        // A wig is included only when its node handle is valid and a model is attached.
        if (RbfxSceneUtilities.IsHandleValid(WigNode) && WigModel != 0)
        {
            // Re-reading the mesh happens only for a new wig model; a failed read stores an empty
            // array, which later skips the wig without retrying until the model changes.
            if (_comboWigLocal is null || _comboWigModel != WigModel)
            {
                _comboWigModel = WigModel;
                _comboWigLocal = RbfxSceneUtilities.TryGetMeshDataFromStaticModel(WigModel, 0,
                    out var lv, out _, out _, _ => { }) == 0
                    ? lv.Select(v => new Numerics.Vector3(-v.X, v.Y, v.Z)).ToArray()
                    : Array.Empty<Numerics.Vector3>();
                // The wig count is appended to any earlier note with a separator, so one call can
                // report both the body rebuild and the wig.
                note = (note is null ? "" : note + "・") + $"カツラ {_comboWigLocal.Length} 点";
            }
            // Any failed world-transform read leaves shape.Wig unset while the body and garments
            // are still returned.
            if (_comboWigLocal.Length > 0
                && RbfxBridge.NodeGetWorldPosition(WigNode, out var wp) == 0
                && RbfxBridge.NodeGetWorldRotation(WigNode, out var wr) == 0
                && RbfxBridge.NodeGetWorldScale(WigNode, out var ws) == 0)
            {
                var wq = new Numerics.Quaternion(wr.X, wr.Y, wr.Z, wr.W);
                var wo = new Numerics.Vector3(wp.X, wp.Y, wp.Z);
                var wsv = new Numerics.Vector3(ws.X, ws.Y, ws.Z);
                // The inverse body rotation undoes the body's orientation so wig points land in
                // the body's own frame.
                var iq = Numerics.Quaternion.Inverse(bodyRot);
                var buf = new Numerics.Vector3[_comboWigLocal.Length];
                for (int i = 0; i < buf.Length; i++)
                {
                    var v = _comboWigLocal[i] * wsv;
                    // Each point is scaled, rotated and placed at the wig's world position, then
                    // shifted by the body origin and unrotated; e.g. with identity rotations, wig
                    // at (0,160,0), body at (0,0,0) and unit scale, local (0,5,0) becomes
                    // (0,165,0).
                    buf[i] = Numerics.Vector3.Transform(wo + Numerics.Vector3.Transform(v, wq) - bodyOrigin, iq);
                }
                shape.Wig = buf;
            }
        }
        return shape;
    }

    // Actor-local → metres, world-space. Uses the CURRENT body node pose.
    public Numerics.Vector3? ComboLocalToWorldM(Numerics.Vector3 local)
    {
        // Returns null when the body node's world position or rotation can't be read.
        if (RbfxBridge.NodeGetWorldPosition(BodyNode, out var bp) != 0
            || RbfxBridge.NodeGetWorldRotation(BodyNode, out var br) != 0)
            return null;
        var world = new Numerics.Vector3(bp.X, bp.Y, bp.Z)
                  + Numerics.Vector3.Transform(local, new Numerics.Quaternion(br.X, br.Y, br.Z, br.W));
        // E.g. body at (100,0,0) with no rotation and local (0,150,0) gives (1, 1.5, 0) metres.
        return world / UnitsPerMeter;
    }

    public string Name => _name;

    /// <summary>
    /// Keyed by garment id with ordinal comparison; stores the vertex count the triangle edge data
    /// was built for, so a changed count forces a rebuild.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (int Verts, (int, int, float)[] Tris)> _comboEdges =
        new(StringComparer.Ordinal);

    private NorroRia.Motion.ScenePlayer.Place _actorPlace = NorroRia.Motion.ScenePlayer.Place.Origin;
    /// <summary>
    /// Every model handed to TrackDrawn, with whether it needs the animated-model setter.
    /// </summary>
    private readonly List<(ulong Model, bool Animated)> _drawn = new();
    /// <summary>
    /// View masks saved before hiding, restored and cleared when BuildHidden is switched off.
    /// </summary>
    private readonly Dictionary<ulong, (uint Mask, bool Animated)> _hiddenMasks = new();
    private readonly Dictionary<ulong, string> _drawnKind = new();
    /// <summary>
    /// Model-to-mesh and mesh-to-model maps are always updated together in TrackDrawn.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _meshOfModel = new();
    private readonly Dictionary<ulong, ulong> _modelOfMesh = new();
    /// <summary>
    /// -1 means no write has been recorded for this pose serial yet.
    /// </summary>
    private int _clothWritePose = -1;
    private int _shellWritePose = -1;

    public string LastMovedBone { get; private set; } = "";
    private readonly HashSet<ulong> _writtenMeshes = new();
    public string BodyTag { get; private set; } = "";
    public float HeadWidthScale { get; private set; } = 1f;
    public List<string> MorphNames { get; private set; } = new();
    public List<ulong> EarNodes { get; } = new();
    public List<ulong> EarModels { get; } = new();
    public System.Collections.Generic.Dictionary<string, Motion.MotionRetargeter.BoneRest> Rest { get; } = new();
    public Dictionary<string, ulong> BoneNodes { get; } = new();
    public float RootOffsetScale { get; private set; } = 1f;
    private int _bodyGeometryIndex = -1;
    public string FaceNote { get; private set; } = "";
    public System.Collections.Generic.Dictionary<string, ulong> GarmentBoneNodes { get; } = new();
    public string[] GarmentPanelOf { get; private set; } = Array.Empty<string>();
    public double[] GarmentRestSigned { get; private set; } = Array.Empty<double>();
    private RbfxVector3[] _garmentBuffer = Array.Empty<RbfxVector3>();

    private readonly HashSet<string> _preconvertedMdl = new(StringComparer.Ordinal);
    private readonly List<ulong> _preparedMaterials = new();
    public string LastCommitBreakdown { get; private set; } = "";
    public string HairHideNote { get; private set; } = "";
    public float WigScale { get; set; } = 1f;
    public string WigPushNote { get; private set; } = "";

    internal static readonly float WigPushGapCm;
    private string? _pushSeedPath;
    private readonly object _pushSeedLock = new();
    private Pattern.BodySeedSkin.Result? _pushSeed;
    private Appearance.GlbMesh.Document? _hairCheckGlb;
    private const float HatSeenAboveRimCm = 1.5f;

    private float[]? _bake;
    private int _bakeFrames, _bakeLeadIn;
    private float _bakeDt;
    private static readonly float BackShade;
    public string BakeNote { get; private set; } = "";

    public const float ClothRoughnessDefault = 0.85f;
    public static readonly IReadOnlyDictionary<string, float>? ClothRoughnessById;
    public const float HeldClothRoughness = 0.85f;

    private Func<string, Pattern.Fabric.FabricChoice>? _fabricOf;
    private Bake.LightGarments.LightLive? _live;
    private Bake.JacketDetails? _jacketDetails;
    private static bool _dressShaderWarmed;
    private static readonly float FrillBackShade;
    private readonly List<BakedGarment> _bakedGarments = new();
    private readonly List<LiveGarment> _liveGarments = new();
    private int _jacketDetailIndex = -1;
    private readonly List<(Bake.JacketDetails, int)> _detailSets = new();
    public string JacketDetailsNote { get; private set; } = "";
    private float[]? _liveM;
    private static readonly (double, double)? LiveStageDump;
    private bool _liveStagePlanWritten;
    private double _liveTime = double.NaN;
    private readonly List<ShellOnBody> _shells = new();
    private float[]? _shellM;
    private double _pendingGroundExtraCm = double.NaN;
    private readonly List<CardsOnBody> _cards = new();
    private static readonly int CardsRepeat;
    private int _cardsRepeatCalls;

    private ElbowCorrective? _elbow;
    private int[]? _elbowMorphIndex;
    private float[]? _elbowWeights;
    private readonly float[] _elbowKw = new float[ElbowCorrective.Keys.Length];
    private static readonly bool HeelTiltOn;
    private static readonly string[]? HeelFootBones;
    private static readonly string[]? HeelToeBones;
    private readonly Dictionary<ulong, (Numerics.Quaternion, Numerics.Quaternion)> _heelWritten = new();
    private readonly Dictionary<ulong, (double, Numerics.Quaternion)> _heelDelta = new();
    private uint[]? _outwardIndices;
    public static readonly bool ElbowProbeOn;
    private static readonly bool ElbowDumpOn;
    private System.IO.BinaryWriter? _elbowDump;

    private static readonly bool GazeOn;
    public const double GazeNeckShare = 0.4;
    public const double GazeConeDeg = 60d;
    public const double GazeFadeStartDeg = 90d;
    public const double GazeFadeEndDeg = 120d;
    private GazeRigData? _gazeRig;
    private bool _gazeRigTried;
    public double GazeMotionFactor { get; set; } = 1d;
    private readonly Dictionary<ulong, (Q4 Base, Q4 Set)> _gazeWritten = new();
    public double LiveWeight { get; set; } = 1d;
    private readonly Dictionary<ulong, (Numerics.Quaternion Base, Numerics.Quaternion Set)> _liveWritten = new();

    private ModestyCover? _cover;
    private bool _coverChest;
    private bool _coverGroin;
    private long _coverSig = long.MinValue;
    public string CoverNote { get; private set; } = "";

    private MouthOnBody? _mouth;
    private bool _mouthFailed;
    private System.Threading.Tasks.Task<Appearance.FaceMeshSource>? _mouthFaceLoad;
    internal static int MouthLoadFailures;
    private static readonly bool TeethDebug;
    private static readonly bool MouthProbe;
    private static readonly bool TeethProbeUploadOnce;
    private static readonly bool TeethProbeHide;
    private static readonly bool MouthMerged;
    private const string TongueShade = "0.85";
    private static readonly MouthAtlas.Shade DefaultTeethShade;
    private static readonly MouthAtlas.Shade TeethShade;
    private int _mouthProbeCount;
    private float[]? _mouthWriteM;
    private float[]? _drawnBones;
    private double _clothWriteSeconds = double.NaN;

    public SceneAssembler(string name, Action<string> log)
    {
        _name = name;
        _log = log;
    }

    public bool Abandoned { get; private set; }

    public void Abandon() => Abandoned = true;

    public ulong BodyNode { get; private set; }

    public double GroundExtraCm => _groundExtraCm;
    /// <summary>
    /// E.g. base 2, ground extra 1.5 and sit 40 give 43.5; setting 5 then drops the ground extra
    /// and gives 45.
    /// </summary>
    public double ActorLiftCm
    {
        get => _actorLiftCm + _groundExtraCm + (_sitLiftCm ?? 0d);
        // Every set repositions all actor nodes at once so body and clothing never sit at
        // different heights.
        set { _actorLiftCm = value; _groundExtraCm = 0; PlaceAllActorNodes(); }
    }
    public double? SitLiftCm
    {
        get => _sitLiftCm;
        // Setting a sit lift clears the ground extra; clearing it to null keeps the current ground
        // extra.
        set { _sitLiftCm = value; if (value.HasValue) _groundExtraCm = 0; PlaceAllActorNodes(); }
    }
    public Motion.ScenePlayer.Place ActorPlace
    {
        get => _actorPlace;
        set { _actorPlace = value; PlaceAllActorNodes(); }
    }
    /// <summary>
    /// Every node that belongs to the actor is moved here, including back-face nodes, so a new kind
    /// of part node must be added to this list or it will lag behind on lift or place changes.
    /// </summary>
    private void PlaceAllActorNodes()
    {
        PlaceActorNode(BodyNode);
        PlaceActorNode(GarmentNode);
        foreach (var g in _bakedGarments) { PlaceActorNode(g.Node); PlaceActorNode(g.BackNode); }
        foreach (var g in _liveGarments) { PlaceActorNode(g.Node); PlaceActorNode(g.BackNode); }
        foreach (var s in _shells) { PlaceActorNode(s.Node); PlaceActorNode(s.BackNode); }
        foreach (var c in _cards) PlaceActorNode(c.Node);
        // Each mouth GPU part has its own node and is placed separately.
        if (_mouth is { } mo) foreach (var p in mo.Gpu) PlaceActorNode(p.Node);
    }

    // While on, every model drawn is hidden; switching it off restores the saved view masks.
    public bool BuildHidden
    {
        get => _buildHidden;
        set
        {
            // The flag is stored even after abandonment, but masks are left untouched then.
            _buildHidden = value;
            if (Abandoned) return;
            if (value)
            {
                // Iterates a copy of _drawn so the loop never enumerates the list directly while
                // HideDrawn runs.
                foreach (var (model, animated) in _drawn.ToList())
                    HideDrawn(model, animated);
                return;
            }
            foreach (var (model, (mask, animated)) in _hiddenMasks)
            {
                // Static and animated models need different mask setters, chosen by the flag saved
                // when each model was hidden.
                if (!animated) RbfxBridge.StaticModelSetViewMask(model, mask);
                else RbfxBridge.AnimatedModelSetViewMask(model, mask);
            }
            _hiddenMasks.Clear();
        }
    }

    /// <summary>
    /// A zero model handle is skipped; the method always returns true.
    /// </summary>
    private bool TrackDrawn(ulong model, bool animated = false, string? kind = null, ulong mesh = 0)
    {
        if (model == 0) return true;
        _drawn.Add((model, animated));
        if (kind is not null) _drawnKind[model] = kind;
        if (mesh != 0)
        {
            _meshOfModel[model] = mesh;
            _modelOfMesh[mesh] = model;
            // Removing the mesh from the written set makes the next write treat this model's mesh
            // as not yet written.
            _writtenMeshes.Remove(mesh);
        }
        // A new cloth model records the cloth write count at its creation, so later writes can be
        // counted from this point.
        if (kind == "布") _clothWritesAtCreate = _clothWrites;
        // Models created while building hidden are hidden at once, so they never show before the
        // build finishes.
        if (_buildHidden) HideDrawn(model, animated);
        return true;
    }

    // Every bone's position relative to the body node, in the body node's frame.
    private float[] SnapBones()
    {
        // Bone order follows BoneNodes.Values; BonesMovedCm pairs entries with BoneNodes.Keys in
        // the same order, so the dictionary must not change between snapshot and comparison.
        var nodes = BoneNodes.Values.ToArray();
        var snap = new float[nodes.Length * 3];
        // If the body transform can't be read, an all-zero snapshot is returned; a bone whose own
        // read fails also stays at zero.
        if (RbfxBridge.NodeGetWorldPosition(BodyNode, out var bp) != 0
            || RbfxBridge.NodeGetWorldRotation(BodyNode, out var br) != 0)
            return snap;
        var inv = Numerics.Quaternion.Inverse(new Numerics.Quaternion(br.X, br.Y, br.Z, br.W));
        for (int i = 0; i < nodes.Length; i++)
        {
            if (RbfxBridge.NodeGetWorldPosition(nodes[i], out var p) != 0) continue;
            var local = Numerics.Vector3.Transform(new Numerics.Vector3(p.X - bp.X, p.Y - bp.Y, p.Z - bp.Z), inv);
            snap[i * 3] = local.X;
            snap[i * 3 + 1] = local.Y;
            snap[i * 3 + 2] = local.Z;
        }
        return snap;
    }

    /// <summary>
    /// Returns the largest distance any bone moved since the then snapshot, in scene units
    /// (centimetres), and records that bone in LastMovedBone; NaN when there is no snapshot.
    /// </summary>
    private double BonesMovedCm(float[]? then, bool skipFeet = false)
    {
        if (then is null) return double.NaN;
        var now = SnapBones();
        // A bone count change since the snapshot makes positions incomparable, so NaN is returned
        // and LastMovedBone is kept.
        if (now.Length != then.Length) return double.NaN;
        double max = 0;
        int maxBone = -1;
        // With skipFeet, bones whose names start with Foot or Toe are ignored, e.g. foot moves of
        // 3 cm and a hand move of 1 cm report 1.
        var names = skipFeet ? BoneNodes.Keys.ToArray() : null;
        for (int i = 0; i < now.Length; i += 3)
        {
            if (names is not null
                && (names[i / 3].StartsWith("Foot", StringComparison.Ordinal)
                    || names[i / 3].StartsWith("Toe", StringComparison.Ordinal)))
                continue;
            double dx = now[i] - then[i];
            double dy = now[i + 1] - then[i + 1];
            double dz = now[i + 2] - then[i + 2];
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // The strict comparison keeps the first bone on ties and leaves maxBone at -1 when
            // nothing moved, which sets LastMovedBone to an empty string.
            if (d > max) { max = d; maxBone = i / 3; }
        }
        LastMovedBone = maxBone >= 0 ? BoneNodes.Keys.ElementAt(maxBone) : "";
        return max * 100d / 100d;
    }

    public (double, double, string) ProbeBonesMoved()
    {
        // Shells are measured before cloth, so LastMovedBone ends up naming the cloth result; if
        // no cloth snapshot exists, the cloth call returns early and the shell result's bone
        // stays.
        var shells = _shellWriteBones is null ? double.NaN : BonesMovedCm(_shellWriteBones);
        var cloth = BonesMovedCm(_clothWriteBones, skipFeet: true);
        var bone = LastMovedBone;
        var probe = ProbeDrawn();
        // The tuple is (cloth, shells, bone); each distance is NaN when ProbeDrawn reports none of
        // that kind drawn.
        return (probe.ClothDrawn > 0 ? cloth : double.NaN, probe.ShellsDrawn > 0 ? shells : double.NaN, bone);
    }
}
