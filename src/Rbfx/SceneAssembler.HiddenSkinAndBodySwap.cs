/*
 * Strips body triangles that lie under a draped garment out of an rbfx seed JSON, prepares the
 * makeup composite and the skin-toned body seed, records the skeleton's rest pose from the scene
 * nodes, and drives the body-model swap. The hidden-triangle mask from WriteSeedWithoutHiddenSkin
 * is returned to the caller, and VisibleBodyIndices filters against the HiddenBodyTriangles
 * property. PrepareBodySwapAsync runs inside WorkDirGate, and ReplaceBodyAsync must finish it
 * before CommitBodySwap. PreconvertWigAsync fills _preconvertedMdl, and ConvertWigGlb consumes
 * those entries once each so it does not convert again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RbfxMauiHost.Native;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Rbfx;

/// <summary>
/// 体の差し替えと、組み立てに使うシード（服の下の肌・メイク・静止姿勢）の用意。
/// </summary>
public sealed partial class SceneAssembler
{
    /// <summary>焼いた布の下に隠れる体の三角形を外したシードを書く。</summary>
    private (string, bool[], string) WriteSeedWithoutHiddenSkin(BodyMeshLoader.BodyPattern pattern, string seedPath, string garmentId, string workDir)
    {
        // Any failure here returns the original seed path with a null mask and a note, so the
        // caller keeps the full body.
        try
        {
            // A missing native height becomes 0 through GetValueOrDefault and is still passed to
            // FindNewest.
            float heightCm = BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath).GetValueOrDefault();
            var asset = GarmentOnBody.FindNewest(pattern.BodyId, garmentId, heightCm, out string why);
            if (asset == null)
                return (seedPath, null, "服の下の肌を外せない: " + why);

            using var draped = JsonDocument.Parse(File.ReadAllText(asset.DrapedMeshPath));
            // Each entry of VerticesCm is read as an array whose first three numbers are x, y and
            // z in centimetres.
            Vec3[] garmentVertices = draped.RootElement.GetProperty("VerticesCm").EnumerateArray()
                .Select(v =>
                {
                    double[] xyz = v.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    return new Vec3(xyz[0], xyz[1], xyz[2]);
                })
                .ToArray();
            int[][] garmentTriangles = draped.RootElement.GetProperty("Triangles").EnumerateArray()
                .Select(t => t.EnumerateArray().Select(x => x.GetInt32()).ToArray())
                .ToArray();

            JsonObject seed = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            JsonObject bodyMesh = seed["body_mesh"].AsObject();
            // Positions are a flat x,y,z list; integer division drops any trailing remainder, so
            // 10 values give 3 vertices.
            double[] positions = bodyMesh["positions"].AsArray().Select(x => x.GetValue<double>()).ToArray();
            var bodyVertices = new Vec3[positions.Length / 3];
            for (int i = 0; i < bodyVertices.Length; i++)
                bodyVertices[i] = new Vec3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
            // JsonNode numbers are read as double and then cast to uint.
            uint[] bodyIndices = bodyMesh["indices"].AsArray().Select(x => (uint)x.GetValue<double>()).ToArray();

            // The result has one flag per body triangle, and flag i covers indices 3i to 3i+2.
            var hidden = BodyUnderGarment.Find(bodyVertices, bodyIndices, garmentVertices, garmentTriangles, 8.0, 5.0, null, null);

            var visible = new JsonArray();
            // Only the index list shrinks and positions stay untouched, so the remaining indices
            // still point at the right vertices. For example, flags [false, true, false] over 9
            // indices keep indices 0–2 and 6–8.
            for (int i = 0; i < hidden.HiddenTriangle.Length; i++)
            {
                if (hidden.HiddenTriangle[i]) continue;
                visible.Add(bodyIndices[i * 3]);
                visible.Add(bodyIndices[i * 3 + 1]);
                visible.Add(bodyIndices[i * 3 + 2]);
            }
            bodyMesh["indices"] = visible;

            // The tick suffix gives every call a new file, so an earlier seed is never
            // overwritten.
            string outPath = System.IO.Path.Combine(workDir, $"{pattern.BodyId}_{_name.ToLowerInvariant()}_hidden_{DateTime.UtcNow.Ticks}.rbfxseed.json");
            File.WriteAllText(outPath, seed.ToJsonString());
            // The mask is returned so that WriteSeedWithout and VisibleBodyIndices can reuse it
            // without measuring the garment again.
            return (outPath, hidden.HiddenTriangle, hidden.Note);
        }
        catch (Exception ex)
        {
            return (seedPath, null, "服の下の肌を外せなかった（元のまま）: " + ex.Message);
        }
    }

    /// <summary>指定の隠す三角形を外したシードを書く。</summary>
    private (string, bool[], string) WriteSeedWithout(BodyMeshLoader.BodyPattern pattern, string seedPath, bool[] hiddenTriangles, string workDir)
    {
        try
        {
            JsonObject seed = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            JsonObject bodyMesh = seed["body_mesh"].AsObject();
            uint[] indices = bodyMesh["indices"].AsArray().Select(x => (uint)x.GetValue<double>()).ToArray();
            // The mask must have exactly one flag per triangle; on a mismatch the seed is left as
            // it is and a null mask is returned.
            if (indices.Length != hiddenTriangles.Length * 3)
                return (seedPath, null, $"服の下の肌を外せない: 三角形の数が合わない（体 {indices.Length / 3}・指定 {hiddenTriangles.Length}）");

            var visible = new JsonArray();
            for (int i = 0; i < hiddenTriangles.Length; i++)
            {
                if (hiddenTriangles[i]) continue;
                visible.Add(indices[i * 3]);
                visible.Add(indices[i * 3 + 1]);
                visible.Add(indices[i * 3 + 2]);
            }
            bodyMesh["indices"] = visible;

            string outPath = System.IO.Path.Combine(workDir, $"{pattern.BodyId}_{_name.ToLowerInvariant()}_hidden_{DateTime.UtcNow.Ticks}.rbfxseed.json");
            File.WriteAllText(outPath, seed.ToJsonString());
            // The note reports hidden triangles over the total, for example 1200/8000.
            return (outPath, hiddenTriangles, $"服の下の肌を外す（焼いた布から）: 三角形 {hiddenTriangles.Count(h => h)}/{hiddenTriangles.Length}");
        }
        catch (Exception ex)
        {
            return (seedPath, null, "服の下の肌を外せなかった（元のまま）: " + ex.Message);
        }
    }

    /// <summary>隠した三角形を除いた体の添字。隠す指定が合わなければそのまま返す。</summary>
    public uint[] VisibleBodyIndices(uint[] all)
    {
        // A null mask or a length mismatch returns the same array instance unchanged.
        bool[] hidden = HiddenBodyTriangles;
        if (hidden == null || hidden.Length * 3 != all.Length)
            return all;

        // The full length is an upper bound on the result, so the list never has to grow.
        var visible = new List<uint>(all.Length);
        for (int i = 0; i < hidden.Length; i++)
        {
            if (hidden[i]) continue;
            visible.Add(all[i * 3]);
            visible.Add(all[i * 3 + 1]);
            visible.Add(all[i * 3 + 2]);
        }
        return visible.ToArray();
    }

    private async Task<(string, string, string, string, string)> PrepareMakeupAsync(BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData face, MakeupSettingStore.SettingEntry entry, string outputSeedPath, FaceShapeReplacer.Options shapeOptions, bool useCache = false)
    {
        long started = Stopwatch.GetTimestamp();
        // This local function measures from the shared start timestamp; the phase timings below
        // are differences between its readings.
        long ElapsedMs() => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

        FaceRegionTable table = await MakeupTextures.LoadRegionTableAsync();
        string facePath;
        // If shade flattening throws, the unflattened base texture is used and the rest of the
        // preparation goes on.
        try
        {
            using (OpSpans.Measure("陰影の平坦化（控えがあれば読む）"))
                facePath = (await MakeupTextures.EnsureAlbedoAsync(face, table)).Item1;
        }
        catch (Exception ex)
        {
            _log($"[{_name}] 陰影の平坦化に失敗したので元のテクスチャーを使う: {ex.Message}");
            facePath = face.BaseTexturePath;
        }

        var setting = MakeupSettingStore.Load(entry);
        var strokes = MakeupSettingStore.LoadStrokes(entry, setting);
        long tPrep = ElapsedMs();

        // On a cache hit the seed is not rewritten, outputSeedPath is returned as the seed, and
        // the tone note stays "from the body cache".
        var (cacheKey, cachedMdl) = await TryBodyCacheAsync(useCache, pattern, face, entry, facePath, shapeOptions.DepthScale, outputSeedPath);
        string toneNote = "体の控えから";
        string seedPath;
        if (cachedMdl != null)
        {
            seedPath = outputSeedPath;
        }
        else
        {
            // The two spans overlap: the tone span covers loading the resized image and building
            // the tone. The null-conditional disposes allow Measure to return null.
            var toneSpan = OpSpans.Measure("体の色合いの元");
            var basisSpan = OpSpans.Measure("顔の絵を読む（縮める）");
            IDisposable seedSpan = null;
            try
            {
                var basis = await MakeupTextures.LoadResizedAsync(facePath);
                try
                {
                    basisSpan?.Dispose();
                    basisSpan = null;
                    // BuildTone runs on the thread pool. A null tone writes the seed without body
                    // colouring, and the note says so.
                    using var tone = await Task.Run(() => BodySkinColorizer.BuildTone(basis, table, setting, strokes));
                    toneSpan?.Dispose();
                    toneSpan = null;
                    seedSpan = OpSpans.Measure("顔の形・頭の追従・肌の色のシード");
                    var written = await FaceOnBody.WriteSeedAsync(pattern.JsonPath, face, outputSeedPath, true, shapeOptions, default, tone);
                    seedSpan?.Dispose();
                    seedSpan = null;
                    seedPath = written.SeedPath;
                    toneNote = tone == null ? "体の色合いなし" : "体にも色合い";
                }
                finally
                {
                    // The resized image is disposed even when seed writing throws; there is no catch
                    // here, so that exception reaches the caller.
                    basis?.Dispose();
                }
            }
            finally
            {
                basisSpan?.Dispose();
                toneSpan?.Dispose();
                seedSpan?.Dispose();
            }
        }
        long tSeed = ElapsedMs();

        ProcessMemory.Activity = "組み立て：メイクの合成";
        string compositePath, compositeNote;
        using (OpSpans.Measure("メイクの合成（控えがあれば読む）"))
            (compositePath, compositeNote) = await MakeupTextures.EnsureFullCompositeAsync(face, facePath, setting, strokes, table, default);
        ProcessMemory.Activity = "組み立て：体と顔";
        long tFace = ElapsedMs();

        // The three timings are successive differences; readings of 40, 340 and 1000 ms give
        // 用意40ms 体300ms 顔660ms.
        return (compositePath, seedPath, $"{toneNote}／用意{tPrep}ms 体{tSeed - tPrep}ms 顔{tFace - tSeed}ms：{compositeNote}", cacheKey, cachedMdl);
    }

    /// <summary>体の骨の静止姿勢を読み取り、シードの bind_quat と突き合わせる。</summary>
    private void CaptureRest(string seedJsonPath, float referenceHipHeightCm)
    {
        // All rest state is reset first, so if the bone count cannot be read, Rest and BoneNodes
        // stay empty.
        Rest.Clear();
        BoneNodes.Clear();
        _heelWritten.Clear();
        _heelDelta.Clear();
        ResetGaze();
        if (RbfxBridge.AnimatedModelGetBoneCount(BodyModel, out uint boneCount) != RbfxApiResult.Ok)
            return;

        var names = new string[boneCount];
        var parents = new int[boneCount];
        for (uint i = 0; i < boneCount; i++)
        {
            RbfxBridge.AnimatedModelGetBoneNameByIndex(BodyModel, i, out string name);
            // Null bone names become empty strings, so later dictionary lookups never receive
            // null.
            names[i] = name ?? "";
            RbfxBridge.AnimatedModelGetBoneParentIndexByIndex(BodyModel, i, out parents[i]);
        }

        var local = new Dictionary<string, (Quaternion Rotation, Vector3 Position)>();
        for (int i = 0; i < boneCount; i++)
        {
            // The search below BodyNode uses depth 24; a bone with no matching node gets no
            // BoneNodes or Rest entry.
            if (!WigAttacher.TryFindNodeByName(BodyNode, names[i], out ulong node, 24)) continue;
            BoneNodes[names[i]] = node;
            RbfxBridge.NodeGetRotation(node, out RbfxQuaternion rotation);
            RbfxBridge.NodeGetPosition(node, out RbfxVector3 position);
            local[names[i]] = (new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W), new Vector3(position.X, position.Y, position.Z));
        }

        var globals = new Dictionary<string, Quaternion>();
        // The global rotation is computed recursively and memoised by name. A bone whose parent
        // index is negative or equals its own index counts as a root, and a bone without a node
        // contributes identity.
        Quaternion Global(int index)
        {
            if (globals.TryGetValue(names[index], out var cached))
                return cached;
            Quaternion own = local.TryGetValue(names[index], out var bone) ? bone.Rotation : Quaternion.Identity;
            Quaternion result = parents[index] < 0 || parents[index] == index ? own : Global(parents[index]) * own;
            globals[names[index]] = result;
            return result;
        }

        for (int i = 0; i < boneCount; i++)
        {
            if (!local.TryGetValue(names[i], out var bone)) continue;
            // Root bones get a null parent name.
            string parent = parents[i] < 0 || parents[i] == i ? null : names[parents[i]];
            Rest[names[i]] = new MotionRetargeter.BoneRest(parent, bone.Rotation, Global(i), bone.Position);
        }

        // The comparison against the seed is only logged; Rest is not changed by it, and a missing
        // or malformed seed only produces a log line.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(seedJsonPath));
            float maxDiff = 0f;
            string maxBone = "";
            int count = 0;
            foreach (JsonElement bone in doc.RootElement.GetProperty("skeleton").GetProperty("bones").EnumerateArray())
            {
                string name = bone.GetProperty("name").GetString() ?? "";
                if (!bone.TryGetProperty("bind_quat", out JsonElement bind) || !Rest.TryGetValue(name, out var rest)) continue;
                // bind_quat は (w, x, y, z)。X 鏡映してから比べる
                var seedRotation = new Quaternion(bind[1].GetSingle(), -bind[2].GetSingle(), -bind[3].GetSingle(), bind[0].GetSingle());
                // Only the largest angle in degrees and its bone are kept for the log line.
                float diff = MotionRetargeter.AngleDeg(seedRotation, rest.Global);
                count++;
                if (diff > maxDiff)
                {
                    maxDiff = diff;
                    maxBone = name;
                }
            }
            _log($"[{_name}] 静止回転の突き合わせ（ノードの G と シードの bind_quat の X 鏡映）: {count} 本、最大差 {maxDiff:F3}°（{maxBone}）");
        }
        catch (Exception ex)
        {
            _log($"[{_name}] 静止回転の突き合わせができなかった: {ex.Message}");
        }

        // The scale is set only when a Root bone exists and the reference is positive; otherwise
        // the previous RootOffsetScale stays. For example, Root Y 0.9 with a 90 cm reference gives
        // 0.01.
        if (Rest.TryGetValue("Root", out var root) && referenceHipHeightCm > 0f)
        {
            RootOffsetScale = root.LocalPosition.Y / referenceHipHeightCm;
            _log($"[{_name}] 腰の高さ {root.LocalPosition.Y:F2}（rbfx）／基準 {referenceHipHeightCm:F2}cm → 倍率 {RootOffsetScale:F4}／Root の静止位置 ({root.LocalPosition.X:F2}, {root.LocalPosition.Y:F2}, {root.LocalPosition.Z:F2})");
        }
    }

    public string HeadShapeKey => _headShapeKey;

    /// <summary>組み立て直さずに、体のモデルだけを差し替える。</summary>
    public async Task<(bool, string, bool)> ReplaceBodyAsync(BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData face, MakeupSettingStore.SettingEntry makeup, Action<string> progress = null)
    {
        var sw = Stopwatch.StartNew();
        // A null prep means preparation failed or was abandoned; the error is passed on and no
        // commit is attempted.
        var (prep, error) = await PrepareBodySwapAsync(pattern, face, makeup, null, progress);
        if (prep == null)
            return (false, error, false);

        var (ok, message, headChanged) = CommitBodySwap(prep);
        if (!ok)
            return (false, message, false);
        return (true, $"{prep.FaceNote}（モデルだけ差し替え {sw.ElapsedMilliseconds}ms{(headChanged ? "・頭の形が変わった" : "")}）", headChanged);
    }

    private RbfxApiResult ConvertWigGlb(string glb, string mdl)
    {
        // Remove both tests the mark and consumes it, so a preconverted file is reused once. If it
        // was never marked or the file has gone, it is converted now.
        if (!_preconvertedMdl.Remove(mdl) || !File.Exists(mdl))
            return RbfxBridge.ConvertGlbToMdl(glb, mdl);
        return RbfxApiResult.Ok;
    }

    /// <summary>カツラ（と前髪）の glb を前もって mdl に変えておく。やめた時は -1。</summary>
    private async Task<long> PreconvertWigAsync(string glb, (string, string, string) push)
    {
        var sw = Stopwatch.StartNew();
        // The main wig is always converted. The pushed glb is added only when it differs and may
        // be skipped if its mdl is already current.
        var jobs = new List<(string Glb, string Mdl, bool Always)>
        {
            (glb, System.IO.Path.ChangeExtension(glb, ".mdl"), true)
        };
        if (push.Item1 != glb)
            jobs.Add((push.Item1, System.IO.Path.ChangeExtension(push.Item1, ".mdl"), false));
        string bangs = BangsGlbFor(glb);
        if (bangs != null)
        {
            jobs.Add((bangs, System.IO.Path.ChangeExtension(bangs, ".mdl"), true));
            string pushBangs = push.Item2;
            if (pushBangs != null)
                jobs.Add((pushBangs, System.IO.Path.ChangeExtension(pushBangs, ".mdl"), true));
        }

        foreach (var (source, mdl, always) in jobs)
        {
            // Yielding between jobs lets an abandon or a body removal stop the loop, and -1
            // reports that it stopped.
            await Task.Delay(1);
            if (Abandoned || !HasBody)
                return -1L;
            // Jobs marked always never count as current; the others are current when the mdl is at
            // least as new as its source.
            bool upToDate = !always && File.Exists(mdl) && File.GetLastWriteTimeUtc(mdl) >= File.GetLastWriteTimeUtc(source);
            using (OpSpans.Measure("カツラの変換（用意の段）"))
            {
                // && binds tighter than ||, so the mdl is marked when it is current or when the
                // conversion succeeded and the file exists.
                if (upToDate || RbfxBridge.ConvertGlbToMdl(source, mdl) == RbfxApiResult.Ok && File.Exists(mdl))
                    _preconvertedMdl.Add(mdl);
            }
        }
        return sw.ElapsedMilliseconds;
    }

    private void DropPreparedMaterials()
    {
        foreach (ulong material in _preparedMaterials)
        {
            // Only handles that are still valid are destroyed; the list is then cleared either
            // way.
            if (RbfxSceneUtilities.IsHandleValid(material))
                RbfxBridge.MaterialDestroy(material);
        }
        _preparedMaterials.Clear();
    }

    public async Task<(BodySwapPrep, string)> PrepareBodySwapAsync(BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData face, MakeupSettingStore.SettingEntry makeup, string wigGlb, Action<string> progress = null)
    {
        using (await WorkDirGate.EnterAsync(_name, "体のモデルの差し替えの用意", _log))
        {
            // Abandoned is checked after entering the gate because a 3D reinitialisation may have
            // happened while waiting.
            if (Abandoned)
                return (null, "差し替えの途中で 3D を初期化し直したのでやめた");
            return await PrepareBodySwapCoreAsync(pattern, face, makeup, wigGlb, progress);
        }
    }
}
