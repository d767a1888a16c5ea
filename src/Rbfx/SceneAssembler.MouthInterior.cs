/*
 * Builds and runs the mouth interior for a body model: the mouth parts are made from the face
 * mesh's landmarks, given materials and dynamic meshes, and the face's mouth-gap triangles are
 * hidden. EnsureMouth runs once the body, pose and mouth picture exist. It waits for the face
 * mesh, which loads on a worker task, so it must be called again until the load has finished.
 * After that, UpdateMouth copies the body's morph weights onto the parts, skins them with the bone
 * matrices it is given and uploads the new positions. ProbeSync compares bone snapshots and mouth
 * skinning against the current pose to report drift for clothing and mouth.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Appearance;
using NorroRia.Bake;
using NorroRia.Morph;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Microsoft.Maui.Storage;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>歯と口の中をまだ付けていなければ付ける。顔メッシュの読み込みは別スレッドで行い、終わるまでは何もしない。</summary>
    private void EnsureMouth()
    {
        // A failure sets _mouthFailed, and nothing clears it in this code, so one failed attempt
        // stops every later call from trying again.
        if (_mouth == null && !_mouthFailed && TeethOn && HasBody && LoadedSeedPath is { } seedPath && BodyPose != null
            && BodySkin is { } body
            && FaceOnBody.MouthTeeth is (var picture, var texture))
        {
            if (_faceSource == null)
            {
                if (_mouthFaceLoad == null)
                {
                    // The face mesh is read off the calling thread. Later calls only poll the
                    // task, so this call returns at once.
                    _mouthFaceLoad = Task.Run(() => FaceMeshSource.Load(seedPath));
                    // This continuation only reads the exception, which marks a faulted task as
                    // observed so it is never reported as an unobserved task exception.
                    _mouthFaceLoad.ContinueWith(static t => t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                }
                if (!_mouthFaceLoad.IsCompleted) return;
                if (_mouthFaceLoad.IsFaulted)
                {
                    _mouthFailed = true;
                    Interlocked.Increment(ref MouthLoadFailures);
                    _log($"[{_name}] 歯：顔メッシュを読めない: {_mouthFaceLoad.Exception?.GetBaseException().Message}");
                    return;
                }
                _faceSource = _mouthFaceLoad.Result;
            }
            // Teeth use an alpha mask with a 0.5 cutoff, so texels with alpha below half are cut
            // out instead of blended. Culling is off, so faces are drawn from both sides.
            static string TeethMaterial(string technique, string texture) => $"""
                <material>
                    <technique name="Techniques/{technique}.xml" />
                    <texture unit="diffuse" name="{SecurityElement.Escape(texture)}" />
                    <shader psdefines="ALPHAMASK" />
                    <parameter name="MatDiffColor" value="1 1 1 1" />
                    <parameter name="AlphaCutoff" value="0.5" />
                    <cull value="none" />
                </material>

                """;
            var sw = Stopwatch.GetTimestamp();
            try
            {
                var rig = new FaceCardsRig(_faceSource, MouthParts.Landmarks);
                var spec = MouthParts.Spec.FromEnvironment();
                var mouthParts = new MouthParts(i => rig.Positions[rig.SlotOf[i]], picture, spec);
                var nodes = body.BoneIndexByName();
                // Head is required. Without it the catch below marks the mouth as failed.
                if (!nodes.TryGetValue("Head", out var head)) throw new InvalidDataException("骨 Head が無い");
                var jaw = nodes.TryGetValue("Jaw", out var jb) ? jb : head;

                var mouthDir = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_mouth");
                Directory.CreateDirectory(mouthDir);
                var gpu = new List<MouthPartGpu>();

                // 診断：ATOI_TEETH_PARTS に名前をカンマ区切りで書くと、その部品だけを付ける。
                var only = Environment.GetEnvironmentVariable("ATOI_TEETH_PARTS") is { Length: > 0 } onlyText ? onlyText.Split(',') : null;
                var parts = mouthParts.Parts
                    .Where(t => only is null || only.Contains(t.Name))
                    .ToArray();
                var lipColor = Environment.GetEnvironmentVariable("ATOI_TEETH_LIP_COLOR") ?? "0.42 0.13 0.13";
                var cavityColor = Environment.GetEnvironmentVariable("ATOI_TEETH_CAVITY_COLOR") ?? "0.10 0.035 0.03";
                // 舌以外は 1 枚のアトラスにまとめて 1 つの動的メッシュにする。
                var merge = MouthMerged ? parts.Where(t => !ReferenceEquals(t, mouthParts.Tongue)).ToArray() : [];
                // Binds one part (or the merged parts) to the Head and Jaw bones and makes its mesh.
                void CreateMouthMesh(MouthParts.Part part, string material, (MouthParts.Part src, int first)[]? sources)
                {
                    var build = new MouthBuild
                    {
                        rig = rig, only = only, parts = mouthParts, head = head, jaw = jaw, gpu = gpu,
                        dir = mouthDir, merge = merge, outer = new FaceSeedLoader { seedPath = seedPath, owner = this },
                    };
                    build.CreatePart(part, material, sources);
                }
                // Merging only happens with at least two parts. With one part, that part falls
                // through to the per-part loop, because that loop takes every part when
                // merge.Length is 1 or less.
                if (merge.Length > 1)
                {
                    // ParseRgb runs inside the try, so a malformed colour from the environment
                    // makes the whole mouth fail here.
                    var atlas = MouthAtlas.Get(texture, picture, ParseRgb(lipColor), ParseRgb(cavityColor),
                        TeethShade);
                    var spans = new List<(MouthParts.Part Part, int Seg)>();
                    int Offset = 0; var indices = new List<uint>(); var uv = new List<float>();
                    var anchors = new List<MouthParts.Anchor>(); var landmarks = new List<int>(); var back = new List<float>();
                    foreach (var part in merge)
                    {
                        // Each part's first vertex in the merged mesh is recorded in spans, which
                        // lets its positions be copied into place later. For example, with teeth
                        // of 100 vertices followed by a cavity of 40, the teeth start at 0 and the
                        // cavity at 100.
                        spans.Add((part, Offset));
                        // Index values are shifted by the number of vertices already added, so in
                        // that example cavity index 5 becomes 105.
                        foreach (var i in part.Indices) indices.Add(i + (uint)Offset);
                        for (var j = 0; j < part.VertexCount; j++)
                        {
                            // Only the teeth keep their own UVs, remapped into the atlas's teeth
                            // area. The inner lip takes atlas.Lip and every other part takes
                            // atlas.Cavity, so each vertex of those parts gets the same atlas
                            // coordinate.
                            var (atlasU, atlasV) = !ReferenceEquals(part, mouthParts.Teeth)
                                ? !ReferenceEquals(part, mouthParts.LipInner) ? atlas.Cavity : atlas.Lip
                                : atlas.Teeth(part.Uv[j * 2], part.Uv[j * 2 + 1]);
                            uv.Add(atlasU); uv.Add(atlasV);
                        }
                        // Anchor arrays are appended in the same part order as the vertices, so
                        // they stay aligned with the merged vertex numbering.
                        anchors.AddRange(part.Anchors);
                        landmarks.AddRange(part.AnchorLandmark);
                        back.AddRange(part.AnchorBack);
                        Offset += part.VertexCount;
                    }
                    // Xyz and Rest hold three floats per merged vertex, so the 140-vertex example
                    // gets 420 floats each.
                    var teeth = new MouthParts.Part
                    {
                        Name = "歯と口の中", Indices = indices.ToArray(), Uv = uv.ToArray(),
                        Anchors = anchors.ToArray(), AnchorLandmark = landmarks.ToArray(), AnchorBack = back.ToArray(),
                        Xyz = new float[Offset * 3], Rest = new float[Offset * 3],
                    };
                    CreateMouthMesh(teeth, TeethMaterial("Diff", atlas.Path), spans.ToArray());
                }

                foreach (var part in parts.Where(t => merge.Length <= 1 || !merge.Contains(t)))
                {
                    // The teeth use the alpha-masked material, unlit and with the debug texture
                    // when TeethDebug is set. The tongue uses the mouth texture at 0.85
                    // brightness. The inner lip and the rest use flat colours taken from the
                    // environment or the defaults above.
                    var material = ReferenceEquals(part, mouthParts.Teeth)
                        ? TeethMaterial(TeethDebug ? "DiffUnlit" : "Diff", TeethDebug ? TeethDebugTexture(texture, picture, mouthDir) : texture)
                        : ReferenceEquals(part, mouthParts.Tongue) ? $"""
                            <material>
                                <technique name="Techniques/Diff.xml" />
                                <texture unit="diffuse" name="{SecurityElement.Escape(texture)}" />
                                <parameter name="MatDiffColor" value="0.85 0.85 0.85 1" />
                                <cull value="none" />
                            </material>

                            """
                            : ReferenceEquals(part, mouthParts.LipInner) ? $"""
                            <material>
                                <technique name="Techniques/NoTexture.xml" />
                                <parameter name="MatDiffColor" value="{lipColor} 1" />
                                <cull value="none" />
                            </material>

                            """
                            : $"""
                            <material>
                                <technique name="Techniques/NoTexture.xml" />
                                <parameter name="MatDiffColor" value="{cavityColor} 1" />
                                <cull value="none" />
                            </material>

                            """;
                    CreateMouthMesh(part, material, null);
                }

                // Whether _mouth is set decides both whether EnsureMouth builds again and whether
                // UpdateMouth does any work.
                _mouth = new MouthOnBody { Parts = mouthParts, Rig = rig, Gpu = gpu.ToArray() };
                var mapped = MapMouthMorphs(_mouth);
                // Setting ATOI_TEETH_SEAM to "0" keeps the face's mouth-gap triangles drawn.
                _mouth.SeamNote = Environment.GetEnvironmentVariable("ATOI_TEETH_SEAM") == "0"
                    ? "合わせ目は描いたまま（ATOI_TEETH_SEAM=0）"
                    : HideMouthSeam();
                _log($"[{_name}] 歯と口の中を付けた：口幅 {mouthParts.MouthWidthCm * 10f:F1}mm・歯 {mouthParts.Teeth.VertexCount}・舌 {mouthParts.Tongue.VertexCount}・袋 {mouthParts.Cavity.VertexCount} 頂点・"
                     + $"唇の内側 {mouthParts.LipInner.VertexCount}・動的メッシュ {gpu.Count}・表情 {mapped.Length}・{_mouth.SeamNote}（{Stopwatch.GetElapsedTime(sw).TotalMilliseconds:F0}ms）・歯の形 {spec}・歯の色 {TeethShade}");
            }
            catch (Exception ex)
            {
                // Marking the mouth as failed stops any further attempt to build it for this
                // character.
                _mouthFailed = true;
                _log($"[{_name}] 歯を付けられない: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 診断用（<c>ATOI_TEETH_DEBUG=1</c>）：口のテクスチャを塗り分けた <c>mouth_teeth_debug.png</c> を書き出す。
    /// 色の濃い画素は青、残りは口の上下の縁の中ほどより上を緑、下を紫にする。
    /// </summary>
    private static string TeethDebugTexture(string path, MouthParts.Picture picture, string dir)
    {
        var file = Path.Combine(dir, "mouth_teeth_debug.png");
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
        // split is the row halfway between the mouth's upper and lower edges. Rows above it count
        // as upper, the rest as lower.
        var split = (picture.UpperEdgeY + picture.LowerEdgeY) / 2d;
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var p = image[x, y];
                // Pixels with alpha below 128 keep their original value.
                if (p.A < 128) continue;
                var max = Math.Max(p.R, Math.Max(p.G, p.B));
                var min = Math.Min(p.R, Math.Min(p.G, p.B));
                // Saturation is taken as (max − min) / max. For a pixel of 200, 100, 100 this is
                // 0.5, above 0.33, so it turns blue. For 200, 180, 170 it is 0.15, so it turns
                // green or purple depending on its row.
                var chroma = max > 0 && (max - min) / (double)max > 0.33;
                image[x, y] = chroma ? new Rgba32(0, 0, 255, 255) // 色の濃いところ = 青
                    : y < split ? new Rgba32(0, 255, 0, 255) : new Rgba32(255, 0, 255, 255); // 上 = 緑、下 = 紫
            }
        image.SaveAsPng(file);
        return file;
    }

    /// <summary>口の部品に効くモーフを、体のモーフの番号と対にして覚える。</summary>
    private (string Name, uint Geometry)[] MapMouthMorphs(SceneAssembler.MouthOnBody m)
    {
        var list = new List<(string, uint)>();
        // The position i in MorphNames is used as the body's morph index. Only morphs the rig has
        // deltas for are kept.
        for (var i = 0; i < MorphNames.Count; i++)
            if (m.Rig.MorphDeltas.ContainsKey(MorphNames[i])) list.Add((MorphNames[i], (uint)i));
        m.Morphs = list.ToArray();
        // The list itself is stored, so UpdateMouth can spot a replaced morph list by reference
        // and map the morphs again.
        m.MorphsFrom = MorphNames;
        return m.Morphs;
    }

    /// <summary>顔メッシュの口の合わせ目の三角形 18 枚を潰して描かないようにする。戻り値は結果の要約。</summary>
    private string HideMouthSeam()
    {
        // A negative result means the body has no face geometry. In every failure case the face
        // indices stay as they were, and the returned text explains why.
        var geo = FaceOnBody.FindFaceGeometry(BodyModel);
        if (geo < 0) return "合わせ目：顔のジオメトリが無い";
        if (RbfxBridge.AnimatedModelGetGeometryDataHandle(BodyModel, (uint)geo, out var handle) != 0)
            return $"合わせ目：顔の索引を読めない err={RbfxBridge.GetLastError()}";
        uint[] indices;
        try
        {
            if (RbfxBridge.GeometryDataGetIndices(handle, out var list) != 0)
                return $"合わせ目：顔の索引を読めない err={RbfxBridge.GetLastError()}";
            indices = list.ToArray();
        }
        finally { RbfxBridge.GeometryDataRelease(handle); }

        var top = FaceMeshTopology.TriangleIndices;
        var edited = (uint[])indices.Clone();
        var found = 0;
        // Indices are read as triangles of three, and a trailing incomplete triangle is ignored.
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            uint a = indices[t], b = indices[t + 1], c = indices[t + 2];
            // One vertex number outside the topology table stops the whole edit, so nothing is
            // changed.
            if (a >= top.Length || b >= top.Length || c >= top.Length)
                return $"合わせ目：顔の頂点の番号 {Math.Max(a, Math.Max(b, c))} が目印の表の外（描いたまま）";
            if (FaceMorphBuilder.IsMouthGapTriangle(top[(int)a], top[(int)b], top[(int)c]))
            {
                // All three corners are set to vertex a, which gives the triangle zero area so it
                // is not drawn, while the index count stays the same.
                edited[t] = edited[t + 1] = edited[t + 2] = a;
                found++;
            }
        }
        // The collapsed indices are only applied when exactly 18 triangles matched. Any other
        // count leaves the face drawn as it was.
        if (found != 18) return $"合わせ目：見つかったのが {found} 枚（18 のはず。描いたまま）";
        var rc = RbfxBridge.AnimatedModelSetGeometryIndices(BodyModel, (uint)geo, edited);
        if (rc != 0) return $"合わせ目：索引を差し替えられない rc={rc} err={RbfxBridge.GetLastError()}";
        return "合わせ目 18 枚を描かない";
    }

    /// <summary>
    /// 体のモーフの重みを口の部品に写して形を作り、骨を掛けて動的メッシュの頂点を書き換える。
    /// </summary>
    private void UpdateMouth(float[] skinMatrices)
    {
        var m = _mouth;
        if (m == null) return;
        var sw = Stopwatch.GetTimestamp();
        // MorphNames can be replaced by a new list, and the stored morph indices would then point
        // at the wrong morphs, so the mapping is rebuilt.
        if (!ReferenceEquals(m.MorphsFrom, MorphNames))
        {
            MapMouthMorphs(m);
            _log($"[{_name}] 歯：モーフの一覧が替わったので対応を取り直した（表情 {m.Morphs.Length}）");
        }
        foreach (var (morph, index) in m.Morphs)
            m.Weights[morph] = RbfxBridge.AnimatedModelGetMorphWeight(BodyModel, index, out var weight) == 0 ? weight : 0f;
        // Evaluating with null skin matrices fills the rig's landmark positions before any
        // skinning. The skinning itself happens per mesh below.
        m.Rig.Evaluate(null, m.Weights);
        var rig = m.Rig;
        m.Parts.Fill(l => rig.Positions[rig.SlotOf[l]]);
        foreach (var gpu in m.Gpu)
        {
            // When TeethProbeUploadOnce is set, each mesh is uploaded only the first time, so
            // later expression and bone changes are not shown.
            if (!TeethProbeUploadOnce || !gpu.Uploaded)
            {
                gpu.Uploaded = true;
                // For a merged mesh, each source part's positions are copied in at its recorded
                // starting vertex, three floats per vertex.
                if (gpu.Sources != null)
                    foreach (var (source, offset) in gpu.Sources)
                        Array.Copy(source.Xyz, 0, gpu.Part.Xyz, offset * 3, source.VertexCount * 3);
                // Skinned positions go into Scratch, which the probe below and ProbeSync read
                // back.
                LightGarments.SkinFrame(gpu.Part.Xyz, gpu.Idx, gpu.W, skinMatrices, 0, gpu.Scratch, 0, -1);
                var skinned = gpu.Scratch;
                for (var r = 0; r < gpu.Buffer.Length; r++)
                    gpu.Buffer[r] = new RbfxVector3 { X = skinned[r * 3], Y = skinned[r * 3 + 1], Z = skinned[r * 3 + 2] };
                RbfxBridge.DynamicMeshSetPositions(gpu.Mesh, gpu.Buffer);
            }
        }
        MouthUpdateMs = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
        // The matrices are copied because the caller's array may be reused. ProbeSync uses this
        // copy to re-skin the mouth as it was when written.
        if (DrawProbeOn) _mouthWriteM = (float[])skinMatrices.Clone();

        // 診断：唇の内側の目印 13 の位置を、カードの経路と動的メッシュの経路で比べて 120 回に 1 行出す。
        var lipInner = m.Parts.LipInner;
        // The counter only advances when the probe is on and the inner lip is uploaded, so one
        // line is logged every 120 of those calls, starting with the first.
        if (MouthProbe
            && m.Gpu.SelectMany(g => g.Sources?.Select(x => x.Item1) ?? [g.Part]).Contains(lipInner)
            && _mouthProbeCount++ % 120 == 0)
        {
            var before = rig.Positions[rig.SlotOf[13]];
            // Evaluating with skin matrices overwrites the rig positions that Fill has already
            // used. The next UpdateMouth evaluates with null again before filling.
            rig.Evaluate(skinMatrices, m.Weights);
            var after = rig.Positions[rig.SlotOf[13]];
            var lipGpu = m.Gpu.First(g => ReferenceEquals(g.Part, lipInner)
                                          || (g.Sources?.Any(x => ReferenceEquals(x.Item1, lipInner)) ?? false));
            // The vertex for landmark 13 sits at its position in InnerRing within the inner-lip
            // part, moved by that part's starting vertex when it is merged.
            var ring = Array.IndexOf(MouthParts.InnerRing, 13);
            var start = lipGpu.Sources?.First(x => ReferenceEquals(x.Item1, lipInner)).Item2 ?? 0;
            var v = ring + start;
            var skinnedPos = new Vector3(lipGpu.Scratch[v * 3], lipGpu.Scratch[v * 3 + 1], lipGpu.Scratch[v * 3 + 2]);
            var restPos = new Vector3(lipGpu.Part.Xyz[v * 3], lipGpu.Part.Xyz[v * 3 + 1], lipGpu.Part.Xyz[v * 3 + 2]);
            _log($"[MouthProbe] {_name} 目印13 A姿勢 {before:F2}／袋の頂点 A姿勢 {restPos:F2}／骨を掛けた カード経路 {after:F2}・袋 {skinnedPos:F2}／重み {string.Join(" ", lipGpu.Idx.Skip(v * 4).Take(4))}:{string.Join(" ", lipGpu.W.Skip(v * 4).Take(4).Select(x => x.ToString("0.00")))}／歯の重心 {MouthCenterWorld():F2}");
        }
    }

    private static (float, float, float) ParseRgb(string text)
    {
        // Parses whitespace-separated numbers with the invariant culture. Fewer than three values,
        // or a value that is not a number, throws.
        var a = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => float.Parse(x, CultureInfo.InvariantCulture))
            .ToArray();
        return (a[0], a[1], a[2]);
    }

    /// <summary>服が追う骨か（胴・肩・腰・上腕・前腕・太もも・頭）。</summary>
    private static bool ClothBone(string n) =>
        n.StartsWith("Spine", StringComparison.Ordinal) || n.StartsWith("Chest", StringComparison.Ordinal)
        || n.StartsWith("Shoulder", StringComparison.Ordinal) || n.StartsWith("Pelvis", StringComparison.Ordinal)
        || n.StartsWith("Upper_arm", StringComparison.Ordinal) || n is "Lower_arm_L" or "Lower_arm_R"
        || n.StartsWith("Thigh", StringComparison.Ordinal) || n == "Head1";

    /// <summary>
    /// 診断：服を書いたときの骨と今の骨の最大のずれ（とその骨）、口の動的メッシュを書いたときの骨と今の骨での
    /// 先頭頂点のずれ、服を書くのに掛かった時間、前回この呼び出しからの骨のずれを返す。
    /// </summary>
    public (double, string, double, double, double) ProbeSync()
    {
        // Each call stores the current snapshot in _drawnBones, so the last value in the result is
        // the drift since the previous ProbeSync call.
        var now = SnapBones();
        var (worst, worstBone) = WorstClothBone(_clothWriteBones, now);
        var drawn = WorstClothBone(_drawnBones, now).Item1;
        _drawnBones = now;
        var mouth = double.NaN;
        // Mouth drift stays NaN when no matrices were kept, no mouth exists, no pose exists or no
        // mesh has been made. Otherwise it is the distance between the first vertex of the first
        // mesh skinned with the kept matrices and the same vertex skinned with the current pose.
        if (_mouthWriteM is { } written && _mouth is { } mouthOnBody && BodyPose != null
            && mouthOnBody.Gpu.FirstOrDefault() is { } gpu)
        {
            var thenPos = new float[gpu.Scratch.Length];
            var nowPos = new float[gpu.Scratch.Length];
            LightGarments.SkinFrame(gpu.Part.Xyz, gpu.Idx, gpu.W, written, 0, thenPos, 0, -1);
            LightGarments.SkinFrame(gpu.Part.Xyz, gpu.Idx, gpu.W, BodyPose.SkinMatricesAppSpace(), 0, nowPos, 0, -1);
            mouth = Math.Sqrt((thenPos[0] - nowPos[0]) * (thenPos[0] - nowPos[0])
                              + (thenPos[1] - nowPos[1]) * (thenPos[1] - nowPos[1])
                              + (thenPos[2] - nowPos[2]) * (thenPos[2] - nowPos[2])) * 100d / 100d;
        }
        return (worst, worstBone, mouth, _clothWriteSeconds, drawn);
    }

    private (double, string) WorstClothBone(float[] then, float[] now)
    {
        // NaN with an empty bone name means no earlier snapshot exists, or the bone count has
        // changed since it was taken.
        if (then == null || then.Length != now.Length) return (double.NaN, "");
        var worst = 0d;
        var worstBone = "";
        var i = 0;
        // Snapshots are read as three floats per bone in BoneNodes.Keys order. i advances for
        // every bone, including bones that are skipped.
        foreach (var bone in BoneNodes.Keys)
        {
            if (ClothBone(bone))
            {
                double dx = now[i] - then[i];
                double dy = now[i + 1] - then[i + 1];
                double dz = now[i + 2] - then[i + 2];
                var d = Math.Sqrt(dx * dx + dy * dy + dz * dz) * 100d / 100d;
                // When no clothing bone has moved, the result is 0 and an empty bone name.
                if (d > worst)
                {
                    worst = d;
                    worstBone = bone;
                }
            }
            i += 3;
        }
        return (worst, worstBone);
    }

    internal static bool Visible(ulong m, bool animated)
    {
        uint mask;
        // A model counts as visible only when its view mask can be read and is not zero.
        return (animated ? RbfxBridge.AnimatedModelGetViewMask(m, out mask)
                         : RbfxBridge.StaticModelGetViewMask(m, out mask)) == 0 && mask != 0;
    }
}
