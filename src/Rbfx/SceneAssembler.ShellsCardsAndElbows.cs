/*
 * Builds and refreshes the moving parts of the avatar scene around the skinned body: garment
 * shells, face cards, the mouth, baked and live cloth, and elbow correction shapes. Shells and
 * cards are skinned on the CPU from the body's app-space skin matrices and pushed into dynamic
 * meshes. Per frame, either UpdateShells() runs compute and write together, or
 * GatherShellMatrices(), ComputeShells() and WriteShells() run in that order, sharing the matrices
 * held in _shellM. ComputeShells() only decides how far to lift the actor off the ground, and
 * WriteShells() moves the nodes. ApplyBodyPoseNow() bumps _poseSerial, which the shell and cloth
 * writes record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using NorroRia.Appearance;
using NorroRia.Bake;
using NorroRia.Pattern;
using RbfxMauiHost.Native;
using static RbfxMauiHost.Native.RbfxSceneUtilities;

namespace NorroRia.Rbfx;

/// <summary>
/// いま組んである場面（人体・表情・服・焼いた布）を、ほかの画面から読めるように包んだもの。
/// </summary>
public sealed partial class SceneAssembler
{
    /// <summary>
    /// Returns a copy of the shell without the triangles whose skin is hidden under clothing, plus
    /// a note for display. The input is returned unchanged when no triangle can be dropped.
    /// </summary>
    public (BodyShellBuilder.Shell Shell, string Note) DropUnderCloth(BodyShellBuilder.Shell shell)
    {
        var hidden = HiddenBodyTriangles;
        // The hidden flags are per body triangle, so they must cover exactly one entry per three
        // skin indices; otherwise nothing is dropped.
        if (hidden == null || BodySkin == null || hidden.Length * 3 != BodySkin.Indices.Length)
            return (shell, "（服の下の肌が無く、全部描く）");

        // どの肌の頂点が見えているか。隠れた面の 3 頂点がすべて隠れていた場合にだけ落とす。
        var shown = new bool[BodySkin.VertexCount];
        // A skin vertex counts as shown if any visible triangle uses it, so a vertex on the edge
        // between hidden and visible skin stays shown.
        for (int f = 0; f < hidden.Length; f++)
            if (!hidden[f])
            {
                shown[BodySkin.Indices[f * 3]] = true;
                shown[BodySkin.Indices[f * 3 + 1]] = true;
                shown[BodySkin.Indices[f * 3 + 2]] = true;
            }

        var kept = new List<uint>(shell.Indices.Length);
        // A shell triangle is dropped only when all three of its corners sit on hidden skin; one
        // corner on visible skin keeps the whole triangle.
        for (int t = 0; t + 2 < shell.Indices.Length; t += 3)
            if (!Covered(shell.Indices[t]) ||
                !Covered(shell.Indices[t + 1]) ||
                !Covered(shell.Indices[t + 2]))
            {
                kept.Add(shell.Indices[t]); kept.Add(shell.Indices[t + 1]); kept.Add(shell.Indices[t + 2]);
            }
        // Each kept triangle added three indices, so the difference divided by 3 is the number of
        // dropped triangles.
        int dropped = (shell.Indices.Length - kept.Count) / 3;
        if (dropped == 0) return (shell, "・服の下で描かない三角形 0");

        // 使う頂点だけ詰め直す。
        var map = new int[shell.VertexCount]; Array.Fill(map, -1);
        var order = new List<int>();
        // Renumbers vertices in the order they first appear in the kept triangles: kept indices
        // 5,2,5,9 give order 5,2,9, map 5→0, 2→1, 9→2, and new indices 0,1,0,2.
        foreach (uint i in kept) if (map[i] < 0) { map[i] = order.Count; order.Add((int)i); }
        // Every per-vertex array is cut down to the vertices in order; the second argument to LS
        // is how many array elements belong to one vertex (4 bone slots, 2 UV values).
        var small = shell with
        {
            RestCm = LS(shell.RestCm, 1), BaseCm = LS(shell.BaseCm, 1), Normals = LS(shell.Normals, 1),
            BoneIndices = LS(shell.BoneIndices, 4), BoneWeights = LS(shell.BoneWeights, 4),
            BodyVertexOfShell = LS(shell.BodyVertexOfShell, 1),
            Uv = shell.Uv != null ? LS(shell.Uv, 2) : null,
            Indices = kept.Select(i => (uint)map[(int)i]).ToArray(),
        };
        return (small, $"・服の下で描かない三角形 {dropped}/{shell.Indices.Length / 3}（頂点 {shell.VertexCount}→{order.Count}）");

        // A shell vertex with no body vertex (negative) or one outside the skin range never counts
        // as covered, so triangles touching it are always kept.
        bool Covered(uint v)
        {
            int b = shell.BodyVertexOfShell[v];
            return b >= 0 && b < shown.Length && !shown[b];
        }

        // Local function that captures order, so it must only be called after order is filled; it
        // copies stride elements per kept vertex into a new packed array.
        T[] LS<T>(T[] src, int stride)
        {
            var dst = new T[order.Count * stride];
            for (int n = 0; n < order.Count; n++)
                Array.Copy(src, order[n] * stride, dst, n * stride, stride);
            return dst;
        }
    }
    // ───────────────────────────── シェル ─────────────────────────────

    /// <summary>足の底の薄板を組んでいる服のアイテム番号。</summary>
    public IEnumerable<string> SoleShellIds =>
        _shells.Where(s => s.HasSole).Select(s => s.ItemId).Distinct();

    /// <summary><b>いま計算してある</b>薄板の頂点（cm・app 空間）。</summary>
    public Vector3[] ShellVerticesNow(string itemId)
    {
        // Reads the first shell with this item id; Scratch holds x,y,z triples from the last
        // ComputeShells(), so the result is stale until the next compute.
        var s = _shells.FirstOrDefault(x => x.ItemId == itemId);
        if (s == null) return Array.Empty<Vector3>();
        var v = new Vector3[s.Buffer.Length];
        for (int i = 0; i < v.Length; i++)
            v[i] = new Vector3(s.Scratch[i * 3], s.Scratch[i * 3 + 1], s.Scratch[i * 3 + 2]);
        return v;
    }

    /// <summary><b>いま計算してある</b>薄板のいちばん低い Y（cm・app 空間）。その服の薄板が無ければ null。</summary>
    public double? ShellLowestY(string itemId)
    {
        double? lo = null;
        foreach (var s in _shells)
        {
            if (s.ItemId != itemId) continue;
            // Y is the second value of each x,y,z triple, hence starting at 1 and stepping by 3;
            // every shell with the item id is scanned, and null remains if none has vertices.
            for (int i = 1; i < s.Scratch.Length; i += 3) lo = Math.Min(lo ?? double.PositiveInfinity, s.Scratch[i]);
        }
        return lo;
    }

    /// <summary>カード（絵の顔）の前端の中心（世界座標・m）。カードが出ていなければ顔の薄板の頂点の中心を返す。</summary>
    public Vector3? FaceCenterWorld()
    {
        // A shown card wins; otherwise the average of the first near-face shell's last computed
        // vertices is turned into world space through its node.
        if (CardsCenterWorld() is Vector3 cards) return cards;
        var s = _shells.FirstOrDefault(x => x.NearFace);
        if (s == null || !IsHandleValid(s.Node) || s.Buffer.Length == 0) return null;
        var sum = Vector3.Zero;
        for (int i = 0; i < s.Buffer.Length; i++)
            sum += new Vector3(s.Scratch[i * 3], s.Scratch[i * 3 + 1], s.Scratch[i * 3 + 2]);
        sum /= s.Buffer.Length;
        return AppLocalToWorld(s.Node, sum);
    }

    /// <summary>
    /// Cards are removed too, so removing shells leaves no CPU-skinned face geometry behind. A zero
    /// mesh handle marks no mesh.
    /// </summary>
    public void RemoveShells()
    {
        RemoveCards();
        foreach (var s in _shells)
        {
            if (IsHandleValid(s.Node)) RbfxBridge.DestroyNode(s.Node);
            if (s.Mesh != 0) RbfxBridge.DynamicMeshRelease(s.Mesh);
            if (IsHandleValid(s.BackNode)) RbfxBridge.DestroyNode(s.BackNode);
            if (s.BackMesh != 0) RbfxBridge.DynamicMeshRelease(s.BackMesh);
        }
        _shells.Clear();
    }

    public void UpdateShells()
    {
        EnsureMouth();
        // The mouth is ensured first, because its existence alone is enough reason to go on.
        if ((_shells.Count == 0 && _cards.Count == 0 && _mouth == null) || BodyPose == null) return;
        var m = BodyPose.SkinMatricesAppSpace();
        ComputeShells(m);
        WriteShells(m);
    }

    /// <summary>薄板を書くのにかかった時間（ms・<c>Stopwatch</c> で測る）。</summary>
    public double ShellWriteMs { get; private set; }

    /// <summary>薄板・カード・口を動かす骨の行列を先に取っておく。動かすものが無いか体の姿勢が無ければ false。</summary>
    public bool GatherShellMatrices()
    {
        EnsureMouth();
        if ((_shells.Count == 0 && _cards.Count == 0 && _mouth == null) || BodyPose == null) return false;
        // Live matrices, when already set, are used instead of asking the body pose again.
        _shellM = _liveM ?? BodyPose.SkinMatricesAppSpace();
        return true;
    }

    /// <summary>取っておいた行列で薄板を計算する。</summary>
    public void ComputeShells()
    {
        // Does nothing unless GatherShellMatrices() has run since the last WriteShells().
        if (_shellM is float[] M) ComputeShells(M);
    }

    /// <summary>取っておいた行列で薄板・カード・口を書き、行列を手放す。</summary>
    public void WriteShells()
    {
        // Clearing _shellM means a second WriteShells() without a new gather writes nothing.
        if (_shellM is float[] M) { WriteShells(M); _shellM = null; }
    }

    private void ComputeShells(float[] M)
    {
        var t0 = Stopwatch.GetTimestamp();
        foreach (var s in _shells)
        {
            // Skins each shell's rest vertices with its bone indices and weights into Scratch,
            // then copies the triples into Buffer for the mesh upload.
            LightGarments.SkinFrame(s.Rest, s.Idx, s.W, M, 0, s.Scratch, 0, -1);
            for (int i = 0; i < s.Buffer.Length; i++)
                s.Buffer[i] = new RbfxVector3
                {
                    X = s.Scratch[i * 3], Y = s.Scratch[i * 3 + 1], Z = s.Scratch[i * 3 + 2]
                };
        }
        // ここでは地面へ押し上げる変化量を決めるだけに留め、実 Node の移動は WriteShells() に集約する。
        _pendingGroundExtraCm = double.NaN;
        if (GroundLift && _actorLiftCm > 0)
        {
            // 座っていないとき、底のある薄板の最下点が地面より下なら、その分だけ押し上げる。
            if (_sitLiftCm == null)
            {
                double soleLow = double.PositiveInfinity;
                foreach (var s in _shells)
                { if (!s.HasSole) continue; for (int i = 1; i < s.Scratch.Length; i += 3) soleLow = Math.Min(soleLow, s.Scratch[i]); }
                // The lift cancels how far the lowest sole point plus the actor's base lift sits
                // below zero: sole low −3 cm with base lift 2 cm gives 1 cm; sole low −1 cm gives
                // max(0, −(−1+2)) = 0. No sole shells give 0.
                _pendingGroundExtraCm = double.IsInfinity(soleLow) ? 0 : Math.Max(0, -(soleLow + _actorLiftCm));
            }
        }
        ShellUpdateMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }

    private void WriteShells(float[] M)
    {
        // いま計算した頂点を流し込む。
        var t0 = Stopwatch.GetTimestamp();
        foreach (var s in _shells)
        {
            RbfxBridge.DynamicMeshSetPositions(s.Mesh, s.Buffer);
            // The back mesh reuses the same position buffer as the front mesh.
            if (s.BackMesh != 0) RbfxBridge.DynamicMeshSetPositions(s.BackMesh, s.Buffer);
            _shellWritePose = _poseSerial;
            if (DrawProbeOn) _shellWriteBones = SnapBones();
        }
        // Actor nodes are placed again only when the lift changed by more than 1e-4 cm, so a
        // steady lift doesn't move nodes every frame.
        if (!double.IsNaN(_pendingGroundExtraCm) && Math.Abs(_pendingGroundExtraCm - _groundExtraCm) > 1e-4)
        {
            _groundExtraCm = _pendingGroundExtraCm;
            PlaceAllActorNodes();
        }
        ShellWriteMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // Cards and mouth are skinned with the same matrices as the shells, so all three follow
        // one pose.
        UpdateCards(M);
        UpdateMouth(M);
    }

    // ───────────────────────────── カード ─────────────────────────────

    public bool HasCards => _cards.Count > 0;

    public IReadOnlyList<string> CardIds => _cards.Select(c => c.ItemId).ToList();

    public double CardsUpdateMs { get; private set; }

    /// <summary>
    /// Adds a face-card set for an item, using the face mesh and body skinning, and returns whether
    /// it worked plus a note.
    /// </summary>
    public (bool Ok, string Note) AddCards(string itemId, CardsSpec spec, string texturePath)
    {
        if (!HasBody) return (false, "先に人体を読むこと。");
        var face = FaceSource;
        if (face == null) return (false, "顔メッシュを読めない");
        EnsureBodyPose();
        if (BodyPose == null) return (false, "体のスキニングを作れない");
        if (texturePath == null || !File.Exists(texturePath))
            return (false, $"カード {itemId} の絵が無い（{spec.Material.Texture}）");
        ulong mesh = 0, node = 0;
        try
        {
            var builder = new FaceCardsBuilder(spec, face);
            // The chain stops at the first failing step and reports the bridge's last error; the
            // model must be tracked as drawn before the card counts as shown.
            if (RbfxBridge.DynamicMeshCreate((uint)builder.VertexCount, builder.Indices, out mesh, builder.Uv, true) != 0
                || RbfxBridge.CreateNode($"{_name}Cards{_cards.Count}", out node) != 0
                || RbfxBridge.NodeAttachStaticModel(node, out ulong model) != 0
                || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != 0
                || !TrackDrawn(model, false, "カード", 0))
            {
                string err = RbfxBridge.GetLastError();
                ReleaseCardParts(mesh, node);
                return (false, "カードを出せない（err=" + err + "）");
            }

            string dir = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_cards");
            Directory.CreateDirectory(dir);
            // Ticks and the card count go into the file name, so each call writes a new material
            // file instead of overwriting one.
            string matPath = Path.Combine(dir, $"{itemId}_{DateTime.UtcNow.Ticks}_{_cards.Count}.material.xml");
            var mat = spec.Material;
            // The texture path is XML-escaped, and the colour is written with invariant culture so
            // decimals always use a dot.
            File.WriteAllText(matPath,
                "<material>\n    <technique name=\"Techniques/DiffAlpha.xml\" />\n    <texture unit=\"diffuse\" name=\"" + SecurityElement.Escape(texturePath) + "\" />\n" +
                FormattableString.Invariant($"    <parameter name=\"MatDiffColor\" value=\"{mat.R} {mat.G} {mat.B} {mat.Opacity}\" />\n") +
                "    <cull value=\"none\" />\n</material>\n");
            // A material that fails to load is only logged; the card is still added without it.
            if (RbfxBridge.MaterialCreateFromPath(matPath, out ulong material) == 0)
            {
                RbfxBridge.StaticModelSetMaterialHandle(model, material);
                RbfxBridge.MaterialDestroy(material);
            }
            else
                _log($"[{_name}] カード {itemId}: マテリアルを作れない（err={RbfxBridge.GetLastError()}）");
            PlaceActorNode(node);

            // Keeps only body morphs that the card rig has deltas for, with their position in
            // MorphNames; UpdateCards() reads body morph weights by that position.
            var morphs = new List<(string, uint)>();
            for (int r = 0; r < MorphNames.Count; r++)
                if (builder.Rig.MorphDeltas.ContainsKey(MorphNames[r])) morphs.Add((MorphNames[r], (uint)r));
            _cards.Add(new CardsOnBody
            {
                ItemId = itemId, Builder = builder, Node = node, Mesh = mesh,
                Buffer = new RbfxVector3[builder.VertexCount], Morphs = morphs.ToArray()
            });
            // Runs one update right away so the new cards are posed before the next frame.
            UpdateShells();
            return (true, $"カード {itemId}：線 {spec.Lines.Length}・{spec.Count} 枚ずつ{(spec.Crossed ? "（十字）" : "")}・頂点 {builder.VertexCount}・目印 {builder.Rig.Landmarks.Length}・表情 {string.Join("/", morphs.Select(x => x.Item1).DefaultIfEmpty("なし"))}");
        }
        catch (Exception ex)
        {
            if (!_cards.Any(c => c.Mesh == mesh)) ReleaseCardParts(mesh, node);
            return (false, "カードを出せない: " + ex.Message);
        }
    }

    private static void ReleaseCardParts(ulong mesh, ulong node)
    {
        if (IsHandleValid(node)) RbfxBridge.DestroyNode(node);
        if (mesh != 0) RbfxBridge.DynamicMeshRelease(mesh);
    }

    public void RemoveCards()
    {
        foreach (var c in _cards)
        {
            if (IsHandleValid(c.Node)) RbfxBridge.DestroyNode(c.Node);
            if (c.Mesh != 0) RbfxBridge.DynamicMeshRelease(c.Mesh);
        }
        _cards.Clear();
    }

    private void UpdateCards(float[] skinMatrices)
    {
        if (_cards.Count == 0) return;
        var t0 = Stopwatch.GetTimestamp();
        foreach (var c in _cards)
        {
            foreach (var (name, index) in c.Morphs)
                c.Weights[name] = RbfxBridge.AnimatedModelGetMorphWeight(BodyModel, index, out float w) == 0 ? w : 0f;
            // Evaluating the rig and then Fill() leaves the card vertices in Builder.Xyz as x,y,z
            // triples.
            c.Builder.Rig.Evaluate(skinMatrices, c.Weights);
            c.Builder.Fill();
            var xyz = c.Builder.Xyz;
            // The counter moves only while CardsRepeat is on; checks run when it was 0, 30, …,
            // 270, so at most ten times.
            if (CardsRepeat > 0 && _cardsRepeatCalls++ % 30 == 0 && _cardsRepeatCalls <= 300)
                CardsRepeatCheck(c, skinMatrices);
            for (int j = 0; j < c.Buffer.Length; j++)
                c.Buffer[j] = new RbfxVector3 { X = xyz[j * 3], Y = xyz[j * 3 + 1], Z = xyz[j * 3 + 2] };
            RbfxBridge.DynamicMeshSetPositions(c.Mesh, c.Buffer);
        }
        CardsUpdateMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }

    /// <summary>
    /// Folds each float's bit pattern into a 64-bit value by xor then multiply, so equal inputs
    /// give an equal value bit for bit.
    /// </summary>
    private static ulong Fnv(float[] v)
    {
        ulong h = 1469598103934665603ul;
        foreach (float x in v)
        {
            h ^= (uint)BitConverter.SingleToInt32Bits(x);
            h *= 1099511628211ul;
        }
        return h;
    }

    // 同じ行列・同じ表情で組み直して、同じスレッドと別のスレッドで同じ頂点になるかを記録する。
    private void CardsRepeatCheck(CardsOnBody c, float[] skinMatrices)
    {
        // Snapshots the current vertex bits, then rebuilds from cloned matrices and weights so the
        // other thread sees the same fixed inputs.
        var x0 = c.Builder.Xyz.Select(BitConverter.SingleToInt32Bits).ToArray();
        var M = (float[])skinMatrices.Clone();
        var W = new Dictionary<string, float>(c.Weights, StringComparer.Ordinal);
        string same = Repeat("同じスレッド");
        // Blocks until the other-thread rebuild ends, so the two rebuilds never touch the builder
        // at the same time.
        string other = Task.Run(() => Repeat("別のスレッド")).Result;
        // Builds once more from the same inputs so the builder is left with vertices from the
        // recorded matrices and weights.
        c.Builder.Rig.Evaluate(M, W);
        c.Builder.Fill();
        ulong h = 1469598103934665603ul;
        // Same xor-multiply as Fnv(), applied to the snapshot bits.
        foreach (int x in x0)
        {
            h ^= (uint)x;
            h *= 1099511628211ul;
        }
        _log($"[CardsRepeat] {c.ItemId} {_cardsRepeatCalls} 回目の組み直し・頂点 {x0.Length / 3}・指紋 {h:x16}（骨の行列 {Fnv(M):x16}）：{same}／{other}");

        string Repeat(string where)
        {
            c.Builder.Rig.Evaluate(M, W);
            c.Builder.Fill();
            var x = c.Builder.Xyz;
            int differ = 0;
            // Compares bit patterns, not float values, so even −0 against +0 or a changed NaN
            // counts as different.
            for (int i = 0; i < x0.Length && i < x.Length; i++)
                if (BitConverter.SingleToInt32Bits(x[i]) != x0[i]) differ++;
            return $"{where} 違う値 {differ}/{x0.Length}";
        }
    }

    /// <summary>
    /// Empty when no card set has this item id; only the first match is read.
    /// </summary>
    public (Vector3, Vector3, Vector3, float, float)[] CardsShown(string itemId) =>
        _cards.FirstOrDefault(c => c.ItemId == itemId)?.Builder.Cards
        ?? Array.Empty<(Vector3, Vector3, Vector3, float, float)>();

    public Vector3[] CardsLandmarksShown(string itemId) =>
        _cards.FirstOrDefault(c => c.ItemId == itemId)?.Builder.Rig.Positions.ToArray()
        ?? Array.Empty<Vector3>();

    // カードの前端の中心（世界座標・m）。
    public Vector3? CardsCenterWorld()
    {
        // Only the first card set gives the centre.
        if (_cards.Count == 0 || !IsHandleValid(_cards[0].Node)) return null;
        return AppLocalToWorld(_cards[0].Node, _cards[0].Builder.Center());
    }

    // ───────────────────────────── 布 ─────────────────────────────

    public bool LoadGarmentBake(string path)
    {
        // The old bake is dropped first, so any failure leaves no bake playing.
        _bake = null;
        try
        {
            var data = ReadBake(path);
            // The bake must have exactly one position per garment vertex, or frame offsets
            // wouldn't line up.
            if (Garment == null || data.Verts != Garment.VerticesCm.Length)
            {
                BakeNote = $"焼いた布を使えない（頂点 {data.Verts}、衣服 {Garment?.VerticesCm.Length}）";
                return false;
            }
            (_bake, _bakeFrames, _bakeLeadIn, _bakeDt) = (data.Positions, data.Frames, data.LeadIn, data.Dt);
            BakeNote = $"焼いた布 {Path.GetFileName(Path.GetDirectoryName(path))}/{Path.GetFileName(path)}：{data.Frames} フレーム（助走 {data.LeadIn}）";
            return true;
        }
        catch (Exception ex)
        {
            BakeNote = "焼いた布を読めない: " + ex.Message;
            return false;
        }
    }

    public Vector3[] GarmentShownRbfx()
    {
        // Negates X, as UpdateGarment() does when filling the buffer from GarmentPose.
        if (GarmentDisplayMode == GarmentDisplay.Dynamic && _garmentBuffer.Length != 0)
            return _garmentBuffer.Select(v => new Vector3(-v.X, v.Y, v.Z)).ToArray();
        return GarmentPose?.Evaluate();
    }

    public void UpdateGarment(double sceneSeconds)
    {
        float[] held = null;
        // Held garments are skinned from matrices fetched at most once per call; the others play
        // their baked frame for the scene time.
        foreach (var g in _bakedGarments)
        {
            if (g.HeldRest != null && BodyPose != null)
                WriteHeld(g, held ??= BodyPose.SkinMatricesAppSpace());
            else
                WriteBakeFrame(g.Bake, sceneSeconds, g.Buffer, g.Mesh);
            if (g.BackMesh != 0) RbfxBridge.DynamicMeshSetPositions(g.BackMesh, g.Buffer);
            _clothWrites++;
            _writtenMeshes.Add(g.Mesh);
            _writtenMeshes.Add(g.BackMesh);
            _clothWritePose = _poseSerial;
            if (DrawProbeOn)
            {
                _clothWriteBones = SnapBones();
                _clothWriteSeconds = sceneSeconds;
            }
        }
        _liveTime = sceneSeconds;
        UpdateLiveGarments();
        // When live cloth is deferred, shells are left to the gather/compute/write path.
        if (!LiveDeferred) UpdateShells();
        // Without a bake, dynamic display or mesh, the garment is posed from the body instead.
        if (_bake == null || GarmentDisplayMode != GarmentDisplay.Dynamic || _garmentMesh == 0)
        {
            UpdateGarment();
            return;
        }
        // Frame position is lead-in plus elapsed frames, clamped to the bake: lead-in 10, dt 1/30
        // s, 0.51 s gives 25.3, so frames 25 and 26 are mixed with t = 0.3; past the end both
        // frames are the last and t is 0.
        double at = Math.Clamp(_bakeLeadIn + sceneSeconds / _bakeDt, 0, _bakeFrames - 1);
        int f0 = (int)Math.Floor(at);
        int f1 = Math.Min(f0 + 1, _bakeFrames - 1);
        float t = (float)(at - f0);
        int n = _garmentBuffer.Length;
        // Frames are stored one after another, each n vertices of three floats.
        int o0 = f0 * n * 3, o1 = f1 * n * 3;
        for (int j = 0; j < n; j++)
        {
            _garmentBuffer[j].X = _bake[o0 + j * 3] + (_bake[o1 + j * 3] - _bake[o0 + j * 3]) * t;
            _garmentBuffer[j].Y = _bake[o0 + j * 3 + 1] + (_bake[o1 + j * 3 + 1] - _bake[o0 + j * 3 + 1]) * t;
            _garmentBuffer[j].Z = _bake[o0 + j * 3 + 2] + (_bake[o1 + j * 3 + 2] - _bake[o0 + j * 3 + 2]) * t;
        }
        RbfxBridge.DynamicMeshSetPositions(_garmentMesh, _garmentBuffer);
        _clothWrites++;
        _writtenMeshes.Add(_garmentMesh);
    }

    public void UpdateGarment()
    {
        // Outside dynamic display only the garment bones are synced.
        if (GarmentDisplayMode != GarmentDisplay.Dynamic)
        {
            SyncGarmentBones();
            return;
        }
        if (_garmentMesh == 0 || GarmentPose == null) return;
        var t0 = Stopwatch.GetTimestamp();
        var v = GarmentPose.Evaluate();
        for (int i = 0; i < v.Length; i++)
            _garmentBuffer[i] = new RbfxVector3 { X = -v[i].X, Y = v[i].Y, Z = v[i].Z };
        RbfxBridge.DynamicMeshSetPositions(_garmentMesh, _garmentBuffer);
        _clothWrites++;
        _writtenMeshes.Add(_garmentMesh);
        GarmentUpdateMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }

    // ───────────────────────────── 姿勢・肘 ─────────────────────────────

    public void ApplyBodyPoseNow()
    {
        if (!HasBody) return;
        RbfxBridge.AnimatedModelApplyPoseNow(BodyModel);
        // The serial lets shell and cloth writes record which pose they were built from.
        _poseSerial++;
        ApplyHeelTilt();
        ApplyLiveUpper();
        ApplyGaze();
        // Elbow shapes run after heel, upper body and gaze.
        ApplyElbowMorphs();
    }

    public (float Left, float Right) ElbowAngles { get; private set; }

    private void PrepareElbowMorphs(string seedPath, bool freshBody = false)
    {
        // State is cleared first, so any early return leaves elbow correction off.
        _elbow = null;
        _elbowMorphIndex = null;
        _elbowWeights = null;
        if (!ElbowCorrective.Enabled || !HasBody) return;
        var names = FaceMorphWeights.Names(BodyModel);
        // One slot per side and key: left keys first, then right, so with 3 keys the right side's
        // key 1 sits at slot 4; a missing morph keeps −1.
        var index = new int[2 * ElbowCorrective.Keys.Length];
        int found = 0;
        for (int side = 0; side < 2; side++)
            for (int k = 0; k < ElbowCorrective.Keys.Length; k++)
            {
                int at = names.IndexOf(ElbowCorrective.MorphName(side == 0 ? "L" : "R", k));
                index[side * ElbowCorrective.Keys.Length + k] = at;
                if (at >= 0) found++;
            }
        if (found == 0)
        {
            _log($"[{_name}] 肘の補正の形：体のモデルに無い（{BodyMeshLoader.LastElbowNote}）");
            return;
        }
        try
        {
            // A failure here is only logged, and _elbow stays null so the correction is off.
            _elbow = ElbowCorrective.ForSeed(seedPath, out _);
        }
        catch (Exception ex)
        {
            _log("[" + _name + "] 肘の補正の形を CPU 側で作れない: " + ex.Message);
        }
        if (_elbow == null) return;
        if (freshBody && BodyPose == null) EnsureBodyPose();
        _elbowMorphIndex = index;
        _elbowWeights = new float[index.Length];
        // −1 marks no weight sent yet, so the first pass writes each found morph unless its weight
        // is itself −1.
        Array.Fill(_elbowWeights, -1f);
        _log($"[{_name}] 肘の補正の形 {found}/{index.Length} 個（{BodyMeshLoader.LastElbowNote}）");
    }

    private void ApplyElbowMorphs()
    {
        if (_elbow == null || _elbowMorphIndex == null || _elbowWeights == null || BodyPose == null) return;
        var m = BodyPose.SkinMatricesAppSpace();
        float left = 0f, right = 0f;
        foreach (var side in _elbow.Sides)
        {
            int s = side.Name == "L" ? 0 : 1;
            // Fills _elbowKw with the key weights for this side's elbow bend and gives the angle
            // reported in ElbowAngles.
            ElbowCorrective.DriveWeights(m, 0, side, _elbowKw, out float angle, out _);
            if (s == 0) left = angle; else right = angle;
            for (int k = 0; k < _elbowKw.Length; k++)
            {
                int slot = s * _elbowKw.Length + k;
                int morph = _elbowMorphIndex[slot];
                // Only changed weights are sent; written as not-less-than so a NaN on either side
                // also counts as changed.
                if (morph >= 0 && !(Math.Abs(_elbowWeights[slot] - _elbowKw[k]) < 1e-5f))
                {
                    _elbowWeights[slot] = _elbowKw[k];
                    RbfxBridge.AnimatedModelSetMorphWeight(BodyModel, (uint)morph, _elbowKw[k]);
                }
            }
        }
        ElbowAngles = (left, right);
    }
}
