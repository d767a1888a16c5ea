/*
 * Builds the avatar's garments as per-frame cloth meshes in the rbfx scene, records each mesh as a
 * LiveGarment in _liveGarments, and answers questions about them afterwards. AddLiveGarments walks
 * the plan once: tiered garments become one mesh per part, and every other garment goes through
 * AddPlainOrFabricGarment. It then optionally adds jacket-detail and pants-line meshes, stores the
 * new evaluation in _live, and runs the first evaluation. SetGarmentFabrics later rebuilds only
 * the untiered garments whose fabric key changed, and clears the draw records of the meshes it
 * removed. The measure and list members read _live, _jacketDetails and _liveGarments, and they
 * return empty results until a build has succeeded.
 */
using System.Diagnostics;
using NorroRia.Bake;
using static NorroRia.Bake.LightGarments;
using NorroRia.Pattern.Fabric;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>いま出している上着の細部（の台帳）を測る（無ければ ""）。</summary>
    public string JacketDetailsMeasure()
    {
        // All three are needed together: _jacketDetailIndex stays -1 whenever no details were
        // built, so this returns an empty string rather than measuring a missing buffer.
        if (_jacketDetails is null || _live is null || _jacketDetailIndex < 0) return ""; // いつものが無い
        // Measures the ledger against the evaluated output of the jacket's plan slot, which is the
        // same slot the detail meshes were bound to when they were built.
        var (worst, type, sink, gapMean) = _jacketDetails.Measure(_live.Out[_jacketDetailIndex]);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "設計の高さより沈む 最大 {0:F2}cm・浮く 最大 {1:F2}cm・布より内の頂点 {2}/{3}・ずれの中央 {4:F3}cm",
            worst, type, sink, _jacketDetails.VertexCount, gapMean);
    }

    /// <summary>いま出している上着の細部（の台帳）の、部ごとのずれ（検査の表。無ければ ""）。</summary>
    public string JacketDetailsParts()
    {
        // Uses the same guard as the measure above, so an empty string means there are no jacket
        // details, not that no part has a gap.
        if (_jacketDetails is null || _live is null || _jacketDetailIndex < 0) return "";
        return _jacketDetails.MeasureParts(_live.Out[_jacketDetailIndex]);
    }

    /// <summary>いま出している上着の細部（の台帳）の詳細（<see cref="JacketDetailsMeasure"/> と同じ測り）：
    /// (最大沈み, 最大浮き, 布より内の頂点数, ずれの中央, 台帳の頂点数)。無ければ null。</summary>
    public (float Worst, float TypeValue, int Sinking, float GapMean, int LedgerVertices)? JacketDetailsStats()
    {
        // Returns null rather than zeros, so callers can tell that nothing is shown apart from a
        // perfect fit.
        if (_jacketDetails is null || _live is null || _jacketDetailIndex < 0) return null;
        var (worst, type, sink2, gapMean) = _jacketDetails.Measure(_live.Out[_jacketDetailIndex]);
        return (worst, type, sink2, gapMean, _jacketDetails.VertexCount);
    }

    /// <summary>この回ぶんで布を出した時間（ms）。</summary>
    public double LiveGarmentMs { get; private set; }
    /// <summary>この回ぶんで頂点を書いて返した時間（ms）。</summary>
    public double LiveGarmentWriteMs { get; private set; }

    public bool HasLiveGarments => _liveGarments.Count > 0;
    public LivePlan? LivePlan => _live?.Plan; // 出しているプランと評価状態（検査用。読むだけ）
    public LightLive? LiveEval => _live;

    /// <summary>プランの服を軽い布（毎フレーム方式）として場面に出す。段のある服は部位ごと、ほかは 1 着 1 メッシュ。
    /// 上着の細部とパンツの線も足し、最初の評価まで済ませる。</summary>
    public (bool Ok, string Note) AddLiveGarments(LivePlan plan, Func<string, (float, float, float)> color,
        Func<string, FabricChoice>? fabric = null)
    {
        // A scene builder that has been abandoned refuses to add meshes, so an old build cannot
        // put garments into a new scene.
        if (Abandoned) return (false, "3D を作り直した後の古い組み立てなので服を出さない");
        IDisposable? openSpan = null;
        try
        {
            // The fabric chooser is stored for AddPlainOrFabricGarment, which reads it for every
            // untiered garment in this pass.
            _fabricOf = fabric;
            var live = plan.NewLive();
            var notes = new List<string>();
            // This span times only the mesh and detail creation; it is closed before the elbow fix
            // and the first evaluation, which are timed separately.
            var span = OpSpans.Measure("衣服の網を場面に作る（部位・テクスチャ）");
            openSpan = span;
            for (var i = 0; i < plan.Garments.Length; i++)
            {
                var p = plan.Garments[i];
                var (r, g, b) = color(p.Id);
                // Tiered garments are split into parts, and each part gets its own mesh, colour
                // and texture.
                if (p.Garment.Tiers != null)
                {
                    var tint = DressTextures.ToSrgb((r, g, b));
                    // The A pose is used only when it has as many entries as the rest pose;
                    // otherwise the rest pose is used. PrepareLiveTexturesAsync applies the same
                    // rule, so both see the same parts.
                    var pose = p.APose.Length == p.Rest.Length ? p.APose : p.Rest;
                    foreach (var part in GarmentParts.Split(p.Garment, p.DrawIndices, pose))
                    {
                        var (pr, pg, pb) = PartColor((r, g, b), part.Layer);
                        var name = $"{_name}Live{_liveGarments.Count}";
                        // Debug colouring applies only to parts on layer 400 and above, and only
                        // while PuffDebugColor is on.
                        var debug = PuffDebugColor && part.Layer >= 400;
                        (bool Ok, ulong Node, ulong Mesh, ulong BackNode, ulong BackMesh, ulong Material, ulong BackMaterial) made;
                        if (debug)
                        {
                            // Debug parts use fixed colour values instead of the garment colour,
                            // and they are later flagged FixedColor and not Textured.
                            made = CreateClothMeshes(part.Map.Length, part.Indices, name, 0f, 1f, 0f, (0f, 0f, 1f), null);
                        }
                        else if (DressTextured)
                        {
                            var files = DressTextures.Ensure(Microsoft.Maui.Storage.FileSystem.CacheDirectory, part.Texture);
                            // Roughness is chosen by layer band, checked in order: below 0 gives
                            // 0.35, 400+ gives 0.4, exactly 302 gives 0.15, 300–399 gives 0.3,
                            // 100–299 gives 0.6, and 0–99 gives 0.5. For example, layer 350 falls
                            // through to 0.3.
                            var roughness = part.Layer < 0 ? 0.35f
                                : part.Layer >= 400 ? 0.4f
                                : part.Layer == 302 ? 0.15f
                                : part.Layer >= 300 ? 0.3f
                                : part.Layer >= 100 ? 0.6f
                                : 0.5f;
                            // Layers 300+ get a back shade of 0.85, layers 100–299 use
                            // FrillBackShade, and lower layers pass null.
                            float? backShade = part.Layer >= 300 ? 0.85f : part.Layer >= 100 ? FrillBackShade : null;
                            made = CreateTexturedClothMeshes(part.Map.Length, part.Indices, part.Uv, files, tint, roughness, name,
                                backShade, part.Layer != 302);
                        }
                        else
                        {
                            made = CreateClothMeshes(part.Map.Length, part.Indices, name, pr, pg, pb, null, ClothRoughnessFor(p.Id));
                        }
                        // Any part that fails to build ends the whole call with the bridge's last
                        // error; later parts and garments are not attempted.
                        if (!made.Ok) return (false, $"軽い布 {p.Id} の{part.Name}を出せない（err={RbfxBridge.GetLastError()}）");
                        // Both the front node and the back node are placed on the actor.
                        PlaceActorNode(made.Node);
                        PlaceActorNode(made.BackNode);
                        // The buffer is sized to the part's own vertex count (part.Map.Length),
                        // not to the whole garment's.
                        _liveGarments.Add(new LiveGarment
                        {
                            Id = p.Id, Index = i, Node = made.Node, Mesh = made.Mesh, BackNode = made.BackNode, BackMesh = made.BackMesh,
                            Buffer = new RbfxVector3[part.Map.Length], Map = part.Map, Indices = part.Indices, Label = part.Name,
                            Material = made.Material, BackMaterial = made.BackMaterial, Layer = part.Layer,
                            Textured = !debug && DressTextured, FixedColor = debug,
                        });
                        // Each part adds its own note line, with triangle count = index count / 3.
                        notes.Add($"{p.Id}の{part.Name}：頂点 {part.Map.Length}・三角形 {part.Indices.Length / 3}・{UvScaleNote(part, pose)}");
                    }
                    // Skips the untiered path, which would otherwise add a second mesh for the
                    // same garment.
                    continue;
                }
                // A failure here also aborts the whole call and returns that garment's message.
                var (ok, what) = AddPlainOrFabricGarment(p, i, (r, g, b));
                if (!ok) return (false, what);
                notes.Add(what);
            }

            // Detail state is reset on every build, so details from an earlier plan never survive
            // into this one, even when the flags are off.
            _jacketDetails = null;
            _jacketDetailIndex = -1;
            JacketDetailsNote = "";
            _detailSets.Clear();
            if (JacketDetailsOn)
            {
                // IndexOf returns a negative value when the plan has no jacket; no details are
                // tried then.
                var jacketIndex = plan.IndexOf("jacket");
                if (jacketIndex >= 0)
                {
                    var t0 = Stopwatch.GetTimestamp();
                    Bake.JacketDetails? details = null;
                    string why;
                    // An exception from Build is turned into the reason text, so a failed detail
                    // build only adds a note and never fails the garments.
                    try { details = Bake.JacketDetails.Build(plan.Garments[jacketIndex], Bake.JacketDetails.Spec.FromEnvironment(), out why); }
                    catch (Exception e) { why = e.Message; }
                    // Both a null result and a caught exception lead to the same "not made" note.
                    if (details is null)
                    {
                        JacketDetailsNote = "作らない（" + why + "）";
                        notes.Add("上着の細部：" + JacketDetailsNote);
                    }
                    else
                    {
                        var (jr, jg, jb) = color("jacket");
                        foreach (var part in details.Parts)
                        {
                            // Parts with no triangles are skipped and get no mesh.
                            if (part.Indices.Length == 0) continue;
                            // Every detail part shares the ledger's full vertex count, and its
                            // colour is the jacket colour scaled by part.Shade. For example, (0.5,
                            // 0.4, 0.3) with shade 0.8 gives (0.4, 0.32, 0.24).
                            var (ok, node, mesh, mat) = CreateDetailMesh(details.VertexCount, part.Indices, $"{_name}JacketDetail{_liveGarments.Count}",
                                jr * part.Shade, jg * part.Shade, jb * part.Shade, part.Roughness ?? ClothRoughnessFor("jacket"));
                            // Unlike a main garment, one failed detail part is noted and skipped
                            // while the other parts still build.
                            if (!ok)
                            {
                                notes.Add($"上着の細部の{part.Name}を出せない（err={RbfxBridge.GetLastError()}）");
                                continue;
                            }
                            PlaceActorNode(node);
                            // DetailSet is _detailSets.Count before the Add below, so it equals
                            // the index that this ledger will take in _detailSets.
                            _liveGarments.Add(new LiveGarment
                            {
                                Id = "jacket", Index = jacketIndex, Node = node, Mesh = mesh, Buffer = new RbfxVector3[details.VertexCount],
                                Indices = part.Indices, Label = "jacket/" + part.Name, Material = mat, Detail = true, Shade = part.Shade,
                                DetailSet = _detailSets.Count,
                            });
                        }
                        // The ledger and its slot are stored only after the part loop, and they
                        // are stored even if every part mesh failed.
                        _jacketDetails = details;
                        _jacketDetailIndex = jacketIndex;
                        _detailSets.Add((details, jacketIndex));
                        // The note lists each part's triangle count and the build time in whole
                        // milliseconds.
                        JacketDetailsNote = $"頂点 {details.VertexCount}・{string.Join("・", details.Parts.Select(x => $"{x.Name} {x.Indices.Length / 3} 枚"))}"
                            + $"（{Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0}ms）／{details.Note}";
                        notes.Add("上着の細部：" + JacketDetailsNote);
                    }
                }
            }

            if (PantsLinesOn)
            {
                var pantsIndex = plan.IndexOf("pants");
                if (pantsIndex >= 0)
                {
                    Bake.JacketDetails? lines = null;
                    string why;
                    // Exceptions are caught here too, so pants lines that cannot be built only add
                    // a note.
                    try { lines = Bake.JacketDetails.BuildPantsLines(plan.Garments[pantsIndex], out why, 3.5f, 0.22f, 0.55f); }
                    catch (Exception e) { why = e.Message; }
                    if (lines is null)
                    {
                        notes.Add("パンツの線：作らない（" + why + "）");
                    }
                    else
                    {
                        var (lr, lg, lb) = color("pants");
                        foreach (var part in lines.Parts)
                        {
                            if (part.Indices.Length == 0) continue;
                            var (ok, node, mesh, mat) = CreateDetailMesh(lines.VertexCount, part.Indices, $"{_name}PantsLines{_liveGarments.Count}",
                                lr * part.Shade, lg * part.Shade, lb * part.Shade, ClothRoughnessFor("pants"));
                            // A pants-line part that fails is skipped without a note.
                            if (!ok) continue;
                            PlaceActorNode(node);
                            _liveGarments.Add(new LiveGarment
                            {
                                Id = "pants", Index = pantsIndex, Node = node, Mesh = mesh, Buffer = new RbfxVector3[lines.VertexCount],
                                Indices = part.Indices, Label = "pants/" + part.Name, Material = mat, Detail = true, Shade = part.Shade,
                                DetailSet = _detailSets.Count,
                            });
                        }
                        // The pants lines take the next detail-set index after the jacket's, if
                        // the jacket has one.
                        _detailSets.Add((lines, pantsIndex));
                        notes.Add($"パンツの線：頂点 {lines.VertexCount}／{lines.Note}");
                    }
                }
            }

            // 柄のシェーダーは段のある服が無い場面で一度だけ用意する
            if (DressTextured && !_dressShaderWarmed && plan.Garments.Length != 0 && plan.Garments.All(gp => gp.Garment.Tiers == null))
            {
                // WarmDressShader runs only when textures are on, the plan is not empty, and no
                // garment has tiers; the flag limits it to a single run.
                using (OpSpans.Measure("柄のシェーダーの下ごしらえ")) WarmDressShader();
            }
            // The span may be null, hence the conditional dispose.
            span?.Dispose();
            openSpan = null;
            // The elbow fix is attached to the new evaluation before it becomes current, and it
            // adds a note only when it reports something.
            var elbow = AttachElbowFix(live, plan);
            if (!string.IsNullOrEmpty(elbow)) notes.Add(elbow);
            // _live is replaced only after every mesh exists, so the readers above keep seeing the
            // previous evaluation until this point.
            _live = live;
            // The first evaluation fills the new meshes from the current bones before success is
            // reported.
            using (OpSpans.Measure("衣服の最初の評価（いまの骨から頂点を作る）")) UpdateLiveGarments();
            return (true, "軽い布（毎フレーム）" + string.Join("・", notes));
        }
        catch (Exception ex)
        {
            // Any other exception is returned as a failure message rather than thrown.
            return (false, "軽い布を出せない: " + ex.Message);
        }
        finally
        {
            openSpan?.Dispose();
        }
    }

    /// <summary>段の無い服を 1 着 1 メッシュで出す。素材と柄が選ばれていれば UV を作って布地を張り、無ければ色で出す。</summary>
    (bool Ok, string Note) AddPlainOrFabricGarment(LivePlan.GarmentPlan gp, int index, (float R, float G, float B) color)
    {
        // The name suffix is the current mesh count, so every mesh added in this builder gets a
        // distinct name.
        var name = $"{_name}Live{_liveGarments.Count}";
        var fabric = _fabricOf?.Invoke(gp.Id);
        // A fabric is used only if it is not an image, or if its image can be loaded; otherwise
        // the garment falls back to plain colour.
        if (fabric is not null && (!fabric.IsImage || FabricTiles.ImageOf(fabric.Image) != null))
        {
            var tile = FabricTiles.EnsureSceneTile(Microsoft.Maui.Storage.FileSystem.CacheDirectory, fabric);
            // UVs are built from the tile's repeat, padding and single-tile flag together with the
            // choice's angle and offsets, which are converted to float.
            var uv = FabricUv.Build(gp, new FabricUv.Placement(tile.RepeatCm, tile.RepeatVCm, (float)fabric.AngleDeg,
                (float)fabric.OffsetXCm, (float)fabric.OffsetYCm, tile.Single, tile.PadU, tile.PadV, fabric.IsImage));
            var tint = DressTextures.ToSrgb(color);
            // Fabric meshes pass no back shade, and they take their roughness from the tile, not
            // from ClothRoughnessFor.
            var (ok, node, mesh, backNode, backMesh, mat, backMat) = CreateTexturedClothMeshes(uv.Map.Length, uv.Indices, uv.Uv,
                (tile.Base, tile.Weight), tint, tile.Roughness, name, null, true);
            if (!ok) return (false, $"軽い布 {gp.Id}（{fabric.Key}）を出せない（err={RbfxBridge.GetLastError()}）");
            PlaceActorNode(node);
            PlaceActorNode(backNode);
            // FabricKey is recorded here so SetGarmentFabrics can tell later whether this mesh
            // already shows the wanted fabric.
            _liveGarments.Add(new LiveGarment
            {
                Id = gp.Id, Index = index, Node = node, Mesh = mesh, BackNode = backNode, BackMesh = backMesh,
                Buffer = new RbfxVector3[uv.Map.Length], Map = uv.Map, Indices = uv.Indices, Label = gp.Id,
                Material = mat, BackMaterial = backMat, Textured = true, FabricKey = fabric.Key,
            });
            return (true, $"{gp.Id}：頂点 {gp.Verts}・三角形 {gp.DrawIndices.Length / 3}・素材と柄 {fabric.Key}"
                + $"（{uv.Note}{(tile.Note.Length > 0 ? "・" + tile.Note : "")}）");
        }
        else
        {
            // The plain path uses the plan's draw indices and vertex count directly, with no Map.
            var (ok, node, mesh, backNode, backMesh, mat, backMat) = CreateClothMeshes(gp.Verts, gp.DrawIndices, name,
                color.R, color.G, color.B, null, ClothRoughnessFor(gp.Id));
            if (!ok) return (false, $"軽い布 {gp.Id} を出せない（err={RbfxBridge.GetLastError()}）");
            PlaceActorNode(node);
            PlaceActorNode(backNode);
            _liveGarments.Add(new LiveGarment
            {
                Id = gp.Id, Index = index, Node = node, Mesh = mesh, BackNode = backNode, BackMesh = backMesh,
                Buffer = new RbfxVector3[gp.Verts], Indices = gp.DrawIndices, Label = gp.Id,
                Material = mat, BackMaterial = backMat,
            });
            return (true, $"{gp.Id}：頂点 {gp.Verts}・三角形 {gp.DrawIndices.Length / 3}");
        }
    }

    /// <summary>服ごとの素材と柄を差し替え、変わった服（段の無い服）だけ網を作り直す。作り直した数と経過を返す。</summary>
    public (int Changed, string Note) SetGarmentFabrics(System.Func<string, FabricChoice?> fabric, System.Func<string, System.ValueTuple<float, float, float>> color)
    {
        // Returns before touching anything, like AddLiveGarments does for an abandoned builder.
        if (Abandoned) return (0, "NG 3D を作り直した後の古い組み立てなので作らない");
        _fabricOf = fabric;
        if (_live is null) return (0, "毎フレーム方式の服が無い");
        var plan = _live.Plan;
        var changed = 0;
        var note = new System.Collections.Generic.List<string>();
        var gone = new System.Collections.Generic.HashSet<ulong>(); // 外した網
        for (var i = 0; i < plan.Garments.Length; i++)
        {
            var p = plan.Garments[i];
            // Tiered garments keep their part textures and are never rebuilt by a fabric change.
            if (p.Garment.Tiers != null) continue;
            // Detail meshes are excluded, so the jacket details and pants lines stay in place when
            // the fabric changes.
            var olds = _liveGarments.Where(l => !l.Detail && l.Index == i).ToList();
            // Uses the same loadability test as AddPlainOrFabricGarment, so an unreadable image
            // maps to a null key, the same as a plain garment.
            var want = fabric(p.Id) is { } fc && (!fc.IsImage || NorroRia.Pattern.Fabric.FabricTiles.ImageOf(fc.Image) != null) ? fc.Key : null; // 読めない写真は色で作る
            // Rebuild is skipped only when meshes exist and all carry the wanted key. For example,
            // plain → plain (null == null) is kept, plain → fabric is rebuilt, and a garment with
            // no mesh is always rebuilt.
            var current = olds.Count > 0 && olds.All(l => l.FabricKey == want);
            if (!current)
            {
                foreach (var l in olds) // 古い網を外す
                {
                    // The removed meshes are collected so their draw records can be purged after
                    // the loop.
                    gone.Add(l.Mesh); gone.Add(l.BackMesh);
                    RbfxBridge.DestroyNode(l.Node); RbfxBridge.DynamicMeshRelease(l.Mesh);
                    // Back nodes and meshes are released only when they exist, because a handle of
                    // 0 means there is no back side.
                    if (RbfxSceneUtilities.IsHandleValid(l.BackNode)) RbfxBridge.DestroyNode(l.BackNode);
                    if (l.BackMesh != 0) RbfxBridge.DynamicMeshRelease(l.BackMesh);
                    DestroyMaterials([l.Material, l.BackMaterial]); // 表と裏のマテリアルを返す
                    _liveGarments.Remove(l);
                }
                // A failed rebuild is noted with an "NG " prefix and is not counted; the old
                // meshes are already gone at that point.
                var (ok, what) = AddPlainOrFabricGarment(p, i, color(p.Id));
                note.Add((ok ? "" : "NG ") + what);
                if (ok) changed++;
            }
        }
        // 外した網の描画の記録を消す
        foreach (var kv in _meshOfModel.Where(kv => gone.Contains(kv.Value)).ToList())
        {
            // Every model whose mesh was removed is dropped from _drawn, _meshOfModel and
            // _drawnKind together.
            var model = kv.Key;
            _drawn.RemoveAll(dd => dd.Model == model);
            _meshOfModel.Remove(model); _drawnKind.Remove(model);
        }
        // The evaluation is re-run only if something was rebuilt, so the new meshes get vertices.
        if (changed > 0) UpdateLiveGarments();
        return (changed, string.Join("・", note));
    }

    /// <summary>出している網ごとの服 ID と素材の鍵（無地なら null）。</summary>
    public System.Collections.Generic.IReadOnlyList<System.ValueTuple<string, string>> LiveFabricKeys
        => _liveGarments.Select(l => (l.Id, l.FabricKey)).ToList();
    /// <summary>細部でない網の服 ID（計測に出す）。細部は <see cref="LiveDetailSets"/>。</summary>
    public System.Collections.Generic.IReadOnlyList<string> LiveMainGarmentIds
        => _liveGarments.Where(l => !l.Detail).Select(l => l.Id).ToList();

    /// <summary>細部（上着の細部・パンツの線）の服 ID と、どの組のものか。</summary>
    public System.Collections.Generic.IReadOnlyList<System.ValueTuple<string, int>> LiveDetailSets
        => _liveGarments.Where(l => l.Detail).Select(l => (l.Id, l.DetailSet)).Distinct().ToList();
    /// <summary>網の一覧（検査用）：服 ID・計画の番号・部の名・柄・三角形の数（計画の服と三角形の数）・頂点の数。</summary>
    public System.Collections.Generic.IReadOnlyList<string> LiveGarmentsForCheck
        => _liveGarments.Select(l =>
            $"{l.Id}#{l.Index} {l.Label} 柄 {l.FabricKey ?? "-"} 三角形 {l.Indices.Length / 3}（計画 "
            + (_live is { } le && l.Index < le.Plan.Garments.Length ? $"{le.Plan.Garments[l.Index].Id} {le.Plan.Garments[l.Index].DrawIndices.Length / 3}" : "?")
            + $"）頂点 {l.Buffer.Length}").ToList();

    /// <summary>段のある服の部位の布地を、場面を作る前に用意する（<paramref name="fromPackage"/> ならパッケージから写してから）。
    /// 使う布地のファイルを返す。</summary>
    public static async Task<System.Collections.Generic.List<System.ValueTuple<string, string>>> PrepareLiveTexturesAsync(LivePlan plan, bool fromPackage = true)
    {
        // DressTextured でないなら布地は使わない。
        var files = new System.Collections.Generic.List<System.ValueTuple<string, string>>();
        // Returns an empty list when dress textures are off, because the scene will not use them.
        if (!DressTextured) return files;
        foreach (var p in plan.Garments)
        {
            // Only tiered garments have part textures; other garments are skipped.
            if (p.Garment.Tiers == null) continue;
            foreach (var part in GarmentParts.Split(p.Garment, p.DrawIndices, p.APose.Length == p.Rest.Length ? p.APose : p.Rest))
            {
                // When reading from the package, the texture is copied into the cache first, then
                // Ensure returns the files used for that part.
                if (fromPackage) await NorroRia.Bake.DressTextures.TryCopyFromPackageAsync(Microsoft.Maui.Storage.FileSystem.CacheDirectory, part.Texture);
                files.Add(NorroRia.Bake.DressTextures.Ensure(Microsoft.Maui.Storage.FileSystem.CacheDirectory, part.Texture));
            }
        }
        return files;
    }
}
