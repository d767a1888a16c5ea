/*
 * The guard that keeps a shown body from showing chest or groin bare. A plan read from the body
 * seed places two regions (chest, groin) on the front of the rest body; attaching it hangs a plain
 * board over each region under the chest and hip bones. On every guard pass the owner says whether
 * the body is shown and which regions its clothes cover; a board is shown exactly when the body is
 * shown and its region is not covered. CoveredFraction measures how much of a region a set of
 * cloth points lies over, and the audit counts shown, bare and boarded frames for the checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using NorroRia.Pattern;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed class ModestyCover
{
    /// <summary>ATOI_MODESTY_COVER=0 で板を作らない。</summary>
    public static bool CoverEnabled => Environment.GetEnvironmentVariable("ATOI_MODESTY_COVER") != "0";
    /// <summary>ATOI_NUDITY_GUARD=0 で板を出さない（数えるだけ）。</summary>
    public static bool ShowBoards => Environment.GetEnvironmentVariable("ATOI_NUDITY_GUARD") != "0";
    /// <summary>ATOI_NUDITY_AUDIT=1 で数える。</summary>
    public static bool AuditOn => Environment.GetEnvironmentVariable("ATOI_NUDITY_AUDIT") == "1";

    public enum Part { Chest, Groin }

    /// <summary>静止の体（シードの座標、cm）の前面の長方形。Front は前の向きの Z の符号。</summary>
    public sealed record Region(Vector3 Center, float HalfWidth, float HalfHeight, float Front);

    public sealed record RegionLayout(Region Chest, Region Groin)
    {
        public Region this[Part part] => part == Part.Chest ? Chest : Groin;
    }

    /// <summary>シードから読んだ置き場所と、板を下げる骨の名前。</summary>
    public sealed record Plan(string SeedPath, RegionLayout Layout, string ChestBone, string GroinBone, string Note);

    /// <summary>
    /// 守りの入力。BodyShown は体が見えているか、ViewMask はその表示の印、Covered は服が覆っているか。
    /// </summary>
    public readonly record struct GuardState(bool BodyShown, uint ViewMask, bool ChestCovered, bool GroinCovered, string Who);

    /// <summary>数え（確かめの間だけ）。</summary>
    public sealed class AuditCounter
    {
        private long _frames, _bodyFrames, _bareFrames, _boardFrames;
        /// <summary>板が出たり消えたりした時（誰・どこ・出たか）。</summary>
        public event Action<string, Part, bool>? BoardChanged;

        internal void Count(GuardState s, bool chestBoard, bool groinBoard, bool bare)
        {
            _frames++;
            if (s.BodyShown) _bodyFrames++;
            if (chestBoard || groinBoard) _boardFrames++;
            if (bare) _bareFrames++;
        }

        internal void Changed(string who, Part part, bool shown) => BoardChanged?.Invoke(who, part, shown);

        public void Reset() { _frames = _bodyFrames = _bareFrames = _boardFrames = 0; }

        public string Summary() => $"守り {_frames} 回・体が見えた {_bodyFrames}・板を出した {_boardFrames}・裸 {_bareFrames}";
    }

    public static readonly AuditCounter Audit = new();

    private static readonly ConcurrentDictionary<string, (DateTime Stamp, Plan Plan)> s_plans = new();
    private static readonly List<ModestyCover> s_live = new();

    public RegionLayout Layout => _plan.Layout;
    private readonly Plan _plan;
    private readonly ulong _bodyNode;
    private Func<GuardState> _state;
    private readonly Action<string> _log;
    private readonly string _name;
    private readonly float _scale;
    private readonly (ulong Bone, ulong Node, ulong Model, ulong Mesh, ulong Material, Matrix4x4 RestRel)[] _boards;
    private readonly bool[] _shown = new bool[2];

    private ModestyCover(Plan plan, ulong bodyNode, Func<GuardState> state, Action<string> log, string name, float scale,
        (ulong, ulong, ulong, ulong, ulong, Matrix4x4)[] boards)
    {
        _plan = plan;
        _bodyNode = bodyNode;
        _state = state;
        _log = log;
        _name = name;
        _scale = scale;
        _boards = boards;
    }

    // ===================================================================
    // 置き場所
    // ===================================================================

    /// <summary>シードから胸と股間の置き場所を決める（同じファイルは覚えておく）。読めなければ null。</summary>
    public static Plan? PlanForSeed(string seedPath, Action<string> log)
    {
        try
        {
            var stamp = File.GetLastWriteTimeUtc(seedPath);
            if (s_plans.TryGetValue(seedPath, out var known) && known.Stamp == stamp) return known.Plan;
            BodySeedSkin.Result skin;
            using (var fs = File.OpenRead(seedPath))
                skin = BodySeedSkin.Load(fs);
            var pts = skin.Vertices.Select(v => new Vector3((float)v.X, (float)v.Y, (float)v.Z)).ToArray();
            if (pts.Length == 0) return null;
            float minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y), h = maxY - minY;
            // The toes reach further forward than the ankles, which gives the front's sign on Z.
            var toes = pts.Where(p => p.Y < minY + 0.02f * h).ToArray();
            var ankles = pts.Where(p => p.Y > minY + 0.05f * h && p.Y < minY + 0.07f * h).ToArray();
            float front = toes.Length > 0 && ankles.Length > 0 && toes.Average(p => p.Z) < ankles.Average(p => p.Z) ? -1f : 1f;
            Region At(float yRatio, float halfHRatio, float halfWRatio)
            {
                float cy = minY + yRatio * h, hh = halfHRatio * h, hw = halfWRatio * h;
                var band = pts.Where(p => MathF.Abs(p.Y - cy) <= hh && MathF.Abs(p.X) <= hw).ToArray();
                float z = band.Length > 0 ? band.Max(p => p.Z * front) * front : 0f;
                return new Region(new Vector3(0f, cy, z), hw, hh, front);
            }
            var layout = new RegionLayout(At(0.725f, 0.045f, 0.09f), At(0.485f, 0.05f, 0.07f));
            var names = skin.Bones.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
            var chestBone = new[] { "Spine2", "Chest", "Spine1", "Spine" }.FirstOrDefault(names.Contains) ?? "";
            var groinBone = new[] { "Hips", "Pelvis", "Root" }.FirstOrDefault(names.Contains) ?? "";
            var plan = new Plan(seedPath, layout, chestBone, groinBone,
                $"身長 {h:0}cm・胸 {layout.Chest.Center.Y:0}cm（{chestBone}）・股間 {layout.Groin.Center.Y:0}cm（{groinBone}）");
            s_plans[seedPath] = (stamp, plan);
            log($"[Modesty] 置き場所：{plan.Note}");
            return plan;
        }
        catch (Exception ex)
        {
            log("[Modesty] 置き場所を決められない: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 点（静止の体の座標）が長方形をどれだけ覆うか（0..1）。長方形を 12×8 に分け、
    /// 肌より前に 1.5cm 以内で近くに点がある区画を覆ったと数える。
    /// </summary>
    public static double CoveredFraction(Region region, IReadOnlyList<Vector3> points)
    {
        const int Nx = 12, Ny = 8;
        const float Reach = 2.5f, Behind = 1.5f;
        if (points.Count == 0) return 0;
        var cells = new HashSet<(int, int)>();
        float cw = region.HalfWidth * 2f / Nx, ch = region.HalfHeight * 2f / Ny;
        float x0 = region.Center.X - region.HalfWidth, y0 = region.Center.Y - region.HalfHeight;
        foreach (var p in points)
        {
            if ((p.Z - region.Center.Z) * region.Front < -Behind) continue;
            int ix0 = (int)MathF.Floor((p.X - Reach - x0) / cw), ix1 = (int)MathF.Floor((p.X + Reach - x0) / cw);
            int iy0 = (int)MathF.Floor((p.Y - Reach - y0) / ch), iy1 = (int)MathF.Floor((p.Y + Reach - y0) / ch);
            for (int ix = Math.Max(0, ix0); ix <= Math.Min(Nx - 1, ix1); ix++)
                for (int iy = Math.Max(0, iy0); iy <= Math.Min(Ny - 1, iy1); iy++)
                {
                    float cx = x0 + (ix + 0.5f) * cw, cy = y0 + (iy + 0.5f) * ch;
                    if ((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy) <= Reach * Reach) cells.Add((ix, iy));
                }
        }
        return cells.Count / (double)(Nx * Ny);
    }

    // ===================================================================
    // 付ける・守る・外す
    // ===================================================================

    /// <summary>
    /// 体のノードに板を下げる。state は守りのたびに呼ぶ。placeImmediately なら付けたその場で 1 度守る。
    /// scale は体のノードの単位に対するシードの倍率。
    /// </summary>
    public static ModestyCover? Attach(ulong bodyNode, Plan plan, Func<GuardState> state, Action<string> log,
        string name, bool placeImmediately, float scale)
    {
        if (!TryWorld(bodyNode, out var bodyWorld) || !Matrix4x4.Invert(bodyWorld, out var bodyInv)) return null;
        var boards = new List<(ulong, ulong, ulong, ulong, ulong, Matrix4x4)>();
        foreach (var part in new[] { Part.Chest, Part.Groin })
        {
            var region = plan.Layout[part];
            var boneName = part == Part.Chest ? plan.ChestBone : plan.GroinBone;
            ulong bone = bodyNode;
            if (boneName.Length > 0 && WigAttacher.TryFindNodeByName(bodyNode, boneName, out var found, 24)) bone = found;
            if (!TryWorld(bone, out var boneWorld) || !Matrix4x4.Invert(boneWorld, out var boneInv)) continue;
            // The board's rest corners in the body node (engine X is the seed's X negated), then in the bone.
            var toBone = bodyWorld * boneInv;
            var lift = 0.6f * region.Front;
            var corners = new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) }
                .Select(c => new Vector3(-(region.Center.X + c.Item1 * region.HalfWidth),
                    region.Center.Y + c.Item2 * region.HalfHeight, region.Center.Z + lift) * scale)
                .Select(p => Vector3.Transform(p, toBone))
                .Select(p => new RbfxVector3(p.X, p.Y, p.Z)).ToArray();
            if (RbfxBridge.DynamicMeshCreate(4, new uint[] { 0, 1, 2, 2, 1, 3 }, out var mesh) != RbfxApiResult.Ok) continue;
            if (RbfxBridge.NodeCreateChild(bone, "Modesty" + part, out var node) != RbfxApiResult.Ok
                || RbfxBridge.NodeAttachStaticModel(node, out var model) != RbfxApiResult.Ok
                || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != RbfxApiResult.Ok)
            {
                RbfxBridge.DynamicMeshRelease(mesh);
                continue;
            }
            RbfxBridge.DynamicMeshSetPositions(mesh, corners);
            ulong material = 0;
            if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out material) == RbfxApiResult.Ok)
            {
                RbfxBridge.MaterialSetColorRgba(material, 0.86f, 0.84f, 0.82f, 1f);
                RbfxBridge.MaterialSetCullMode(material, 0);
                RbfxBridge.StaticModelSetMaterialHandle(model, material);
            }
            RbfxBridge.NodeSetEnabled(node, 0);
            var restRel = boneWorld * bodyInv;
            boards.Add((bone, node, model, mesh, material, restRel));
        }
        if (boards.Count == 0)
        {
            log($"[Modesty] {name}：板を下げられない（err={RbfxBridge.GetLastError()}）");
            return null;
        }
        var cover = new ModestyCover(plan, bodyNode, state, log, name, scale, boards.ToArray());
        lock (s_live) s_live.Add(cover);
        if (placeImmediately) cover.Guard();
        return cover;
    }

    /// <summary>ページ用：体の見えどきと服の覆いを渡して付ける。</summary>
    public static ModestyCover? ForPage(string name, ulong bodyNode, ulong bodyModel, string seedPath, Action<string> log,
        Func<bool>? bodyVisible = null, Func<(bool Chest, bool Groin)>? covered = null,
        bool placeImmediately = false, float scale = 1f)
    {
        if (!CoverEnabled || PlanForSeed(seedPath, log) is not { } plan) return null;
        GuardState State()
        {
            var rc = RbfxBridge.AnimatedModelGetViewMask(bodyModel, out var mask);
            if (rc != RbfxApiResult.Ok) rc = RbfxBridge.StaticModelGetViewMask(bodyModel, out mask);
            // A mask that cannot be read counts as hidden, with both parts taken as covered.
            if (rc != RbfxApiResult.Ok) return new GuardState(false, 0, true, true, name);
            var shown = mask != 0 && (bodyVisible?.Invoke() ?? true);
            var (chest, groin) = covered?.Invoke() ?? (false, false);
            return new GuardState(shown, mask, chest, groin, name);
        }
        return Attach(bodyNode, plan, State, log, name, placeImmediately, scale);
    }

    /// <summary>守りの入力をこれから読む先に替える（体を組み直した持ち主）。</summary>
    public void Follow(Func<GuardState> state) => _state = state;

    /// <summary>付いている板をすべて守る（描く前に毎コマ呼ぶ）。</summary>
    public static void GuardAll()
    {
        ModestyCover[] live;
        lock (s_live) live = s_live.ToArray();
        foreach (var c in live) c.Guard();
    }

    /// <summary>1 度守る：体が見えていて覆われていない所だけ板を出す。</summary>
    public void Guard()
    {
        var s = _state();
        var want = new[] { s.BodyShown && !s.ChestCovered, s.BodyShown && !s.GroinCovered };
        for (int i = 0; i < _boards.Length && i < 2; i++)
        {
            var show = want[i] && ShowBoards;
            if (show) RbfxBridge.StaticModelSetViewMask(_boards[i].Model, s.ViewMask);
            if (show != _shown[i])
            {
                RbfxBridge.NodeSetEnabled(_boards[i].Node, show ? 1 : 0);
                _shown[i] = show;
                if (AuditOn) Audit.Changed(_name, (Part)i, show);
            }
        }
        if (AuditOn) Audit.Count(s, _shown[0], _shown[1], (want[0] && !_shown[0]) || (want[1] && !_shown[1]));
    }

    /// <summary>
    /// 体のノードの座標の点を、その部分の骨が静止していた時の体の座標（シードの座標）へ戻す関数。
    /// 骨の姿勢を読めなければ null。
    /// </summary>
    public Func<Vector3, Vector3>? ToRestFrame(Part part)
    {
        var i = (int)part;
        if (i >= _boards.Length || !TryWorld(_boards[i].Bone, out var boneNow) || !TryWorld(_bodyNode, out var bodyNow)
            || !Matrix4x4.Invert(bodyNow, out var bodyInv)) return null;
        var relNow = boneNow * bodyInv;
        if (!Matrix4x4.Invert(relNow, out var relInv)) return null;
        var back = relInv * _boards[i].RestRel;
        var s = _scale;
        return p =>
        {
            var r = Vector3.Transform(p, back);
            return new Vector3(-r.X / s, r.Y / s, r.Z / s);
        };
    }

    /// <summary>板を外す（すぐ体を組み直すページは restoreRoot に false を渡す。板はどちらでも消える）。</summary>
    public void Destroy(bool restoreRoot = true)
    {
        lock (s_live) s_live.Remove(this);
        foreach (var b in _boards)
        {
            if (RbfxSceneUtilities.IsHandleValid(b.Node)) RbfxBridge.DestroyNode(b.Node);
            if (b.Mesh != 0) RbfxBridge.DynamicMeshRelease(b.Mesh);
            if (RbfxSceneUtilities.IsHandleValid(b.Material)) RbfxBridge.MaterialDestroy(b.Material);
        }
    }

    private static bool TryWorld(ulong node, out Matrix4x4 world)
    {
        world = Matrix4x4.Identity;
        if (!SceneAssembler.TryGetWorldTransform(node, out var p, out var q, out var s)) return false;
        world = Matrix4x4.CreateScale(s) * Matrix4x4.CreateFromQuaternion(q) * Matrix4x4.CreateTranslation(p);
        return true;
    }
}
