/*
 * Builds the content keys that name cached motion runs and resumable post-processing, and works
 * out per-vertex tether lengths from a bone-name map. Both keys hash the same cloth, body, skin,
 * settings, wall and side inputs, so any change to them gives a new key. The motion key also
 * covers the pose matrices and wall movement, which the resume key leaves out. It can also dump a
 * run's full input to a binary file, saves or drops post-processing resume files, and counts
 * finishing progress in a shared one-slot array. A background loop reports that count until the
 * returned handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RbfxMauiHost.Native;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    /// <summary>
    /// 調べる口：動きの計算に渡す入力一式をそのまま書き出す。
    /// </summary>
    private void DumpMotionInput(string path, RbfxBridge.ClothBakeSettings st, GarmentSimInput input, float[] setup, Garment g, float[] tether, BodyPoses poses, List<Wall> walls, RbfxBridge.ClothBakeSides sides)
    {
        // Any folders in the path are created first, so a dump can go to a new location.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var w = new BinaryWriter(File.Create(path));
        // Each block is written in a fixed order, so anything reading the file must read them back
        // in this same order.
        WriteArray(w, new float[] { st.BodyMargin, st.Damping, st.BendAlpha, st.SelfCollision, st.SelfTriangles, st.SelfOriented, st.GravityCm, st.StepDt, st.Iterations });
        WriteArray(w, input.RestXyz);
        WriteArray(w, input.SimIndices);
        // With no separate setup shape, the rest positions are written in its place, so this block
        // is never missing.
        WriteArray(w, setup ?? input.RestXyz);
        WriteArray(w, g.Settled);
        WriteArray(w, input.MotionPins);
        WriteArray(w, tether);
        WriteArray(w, _bodyXyz);
        WriteArray(w, _bodyIndices);
        WriteArray(w, _bodySkinIndices);
        WriteArray(w, _bodySkinWeights);
        WriteArray(w, g.ClothSkinIndices);
        WriteArray(w, g.ClothSkinWeights);
        WriteArray(w, new int[] { poses.BoneCount, poses.Frames, poses.LeadIn });
        WriteArray(w, poses.Matrices);
        // Without side data, three empty arrays are still written, so the blocks that follow stay
        // in place.
        WriteArray(w, sides?.Vertices ?? Array.Empty<uint>());
        WriteArray(w, sides?.Sides ?? Array.Empty<sbyte>());
        WriteArray(w, sides?.TriangleSigns ?? Array.Empty<sbyte>());
        WriteArray(w, Enumerable.Range(0, _seed.VertexCount).Select(SeedVertexCode).ToArray());
        WriteArray(w, g.OrientedIndices);
        // The wall count comes first, followed by each wall's frame and vertex counts, margin,
        // positions and triangles.
        w.Write(walls.Count);
        foreach (Wall wall in walls)
        {
            RbfxBridge.ClothBakeExtra extra = wall.ToExtra();
            WriteArray(w, new int[] { extra.Frames, extra.Verts });
            WriteArray(w, new float[] { extra.Margin });
            WriteArray(w, extra.Positions);
            WriteArray(w, extra.Tris);
        }
        Log?.Invoke($"[Bake] 調べる口：{input.GarmentId} の入力を書いた {Path.GetFileName(path)}（相手の布 {walls.Count}）");
    }

    private string MotionCachePath(GarmentSimInput input, Garment g, BodyPoses poses, float[] tether, RbfxBridge.ClothBakeSettings settings, IReadOnlyList<Wall> walls, RbfxBridge.ClothBakeSides sides)
    {
        // With no cache folder, motion runs are not cached and callers get a null path.
        if (CacheDir == null)
            return null;

        // This is a reference check, so a start array that is the rest array adds null to the key
        // instead of the same data twice.
        float[] start = input.StartXyz == input.RestXyz ? null : input.StartXyz;
        // The "motion-1" tag keeps these keys apart from resume keys made from similar inputs.
        var parts = new List<object>
        {
            "motion-1", input.RestXyz, input.SimIndices, start, g.Settled, input.MotionPins, tether, BodyKey,
            g.ClothSkinIndices, g.ClothSkinWeights, poses.BoneCount, poses.Frames, poses.LeadIn, ArrayKey(poses.Matrices),
        };
        parts.AddRange(SettingsParts(settings));
        // Fixed walls are always added after the given walls, so a change in either gives a new
        // key.
        foreach (Wall wall in walls.Concat(FixedWalls))
        {
            RbfxBridge.ClothBakeExtra extra = wall.ToExtra();
            parts.Add(ArrayKey(extra.Positions));
            parts.Add(extra.Frames);
            parts.Add(extra.Verts);
            parts.Add(extra.Tris);
            parts.Add(extra.Margin);
        }
        uint[] collider = ColliderFor(g, sides);
        // This is a reference check: a collider other than the body's own index array is added
        // under its own tag.
        if (collider != _bodyIndices)
        {
            parts.Add("collider-1");
            parts.Add(collider);
        }
        if (sides != null)
        {
            parts.Add("sides-2");
            parts.Add(SidesParts);
            parts.Add(sides.CrossWindow);
            if (sides.Subframes > 1)
                parts.Add($"sub{sides.Subframes}");
            parts.Add(sides.Nearest);
            // Signed bytes are widened to int arrays before hashing, and a null triangle-sign
            // array adds null.
            parts.Add(sides.TriangleSigns?.Select(x => (int)x).ToArray());
            parts.Add(sides.Vertices);
            parts.Add(sides.Sides.Select(x => (int)x).ToArray());
            parts.Add(sides.Margin);
            parts.Add(sides.Window);
            parts.Add(sides.Slack);
            parts.Add(sides.MaxStep);
            parts.Add(sides.EverySubsteps);
        }
        return Path.Combine(CacheDir, "motion_" + Key(parts.ToArray()) + ".bin");
    }

    /// <summary>
    /// 途中から続けるための鍵。コマ数や相手の布の動きそのものは入れない。
    /// </summary>
    private string ResumeKey(GarmentSimInput input, Garment g, BodyPoses poses, float[] tether, RbfxBridge.ClothBakeSettings settings, IReadOnlyList<Wall> walls, RbfxBridge.ClothBakeSides sides)
    {
        // Unlike the motion key, this works without a cache folder and always returns a key.
        float[] start = input.StartXyz == input.RestXyz ? null : input.StartXyz;
        var parts = new List<object>
        {
            "resume-1", input.RestXyz, input.SimIndices, start, g.Settled, input.MotionPins, tether, BodyKey,
            g.ClothSkinIndices, g.ClothSkinWeights, poses.BoneCount, poses.LeadIn,
        };
        parts.AddRange(SettingsParts(settings));
        foreach (Wall wall in walls.Concat(FixedWalls))
        {
            // Only each wall's shape (vertex count, triangles, margin) goes in, not its positions
            // or frame count.
            RbfxBridge.ClothBakeExtra extra = wall.ToExtra();
            parts.Add(extra.Verts);
            parts.Add(extra.Tris);
            parts.Add(extra.Margin);
        }
        uint[] collider = ColliderFor(g, sides);
        if (collider != _bodyIndices)
        {
            parts.Add("collider-1");
            parts.Add(collider);
        }
        if (sides != null)
        {
            parts.Add("sides-2");
            parts.Add(SidesParts);
            parts.Add(sides.CrossWindow);
            if (sides.Subframes > 1)
                parts.Add($"sub{sides.Subframes}");
            parts.Add(sides.Nearest);
            parts.Add(sides.TriangleSigns?.Select(x => (int)x).ToArray());
            parts.Add(sides.Vertices);
            parts.Add(sides.Sides.Select(x => (int)x).ToArray());
            parts.Add(sides.Margin);
            parts.Add(sides.Window);
            parts.Add(sides.Slack);
            parts.Add(sides.MaxStep);
            parts.Add(sides.EverySubsteps);
        }
        return Key(parts.ToArray());
    }

    /// <summary>
    /// 頂点ごとの縛りの長さ（cm）。地図があれば、いちばん重い骨の名前に最初に合った規則の値を使う。
    /// </summary>
    private float[] TetherFor(Garment g, BodyPoses poses, float tetherAllCm, IReadOnlyList<(string, float)> tetherMap, float[] tetherPerVertex, bool log)
    {
        GarmentSimInput input = g.Input;
        int n = input.VertexCount;
        float[] result = new float[n];
        // There is one counter per map rule, used only for the log line.
        int[] ruleCount = new int[tetherMap != null ? tetherMap.Count : 0];
        for (int v = 0; v < n; v++)
        {
            // A per-vertex array, when given, overrides the single length, and a matching map rule
            // overrides both.
            float cm = tetherPerVertex != null ? tetherPerVertex[v] : tetherAllCm;
            if (tetherMap != null)
            {
                int top = 0;
                // The test is strictly greater, so ties keep the earlier slot: weights 0.2, 0.5,
                // 0.5, 0.1 pick slot 1.
                for (int j = 1; j < 4; j++)
                {
                    if (g.ClothSkinWeights[v * 4 + j] > g.ClothSkinWeights[v * 4 + top])
                        top = j;
                }
                string bone = poses.BoneNames[g.ClothSkinIndices[v * 4 + top]];
                for (int k = 0; k < tetherMap.Count; k++)
                {
                    // This is an ordinal substring test, and the first rule that matches wins. For
                    // bone "Skirt_L" with rules (Skirt, 3) then (L, 5), the vertex gets 3 cm.
                    if (bone.Contains(tetherMap[k].Item1, StringComparison.Ordinal))
                    {
                        cm = tetherMap[k].Item2;
                        ruleCount[k]++;
                        break;
                    }
                }
            }
            result[v] = cm;
        }
        if (tetherMap != null && log)
        {
            Log?.Invoke("[Bake] " + input.GarmentId + ": 縛りの地図 " +
                string.Join("・", tetherMap.Select((m, r) => $"{m.Item1}={m.Item2:0.#}cm:{ruleCount[r]}点")));
        }
        return result;
    }

    internal bool IsMotionCached(Garment g, BodyPoses poses, double? marginCm, double? damping, double? gravity, float tetherAllCm, IReadOnlyList<(string, float)> tetherMap, IReadOnlyList<Wall> walls, float[] tetherPerVertex = null, RbfxBridge.ClothBakeSides sides = null)
    {
        // Settings, including the skirt bend override, go into the key, so any difference from a
        // run's inputs gives a path that is not on disk.
        RbfxBridge.ClothBakeSettings settings = ToNative(g.Input.Settings, _threads, marginCm, damping, gravity);
        if (SitFixFor(g) && SkirtBendAlpha > 0f)
            settings.BendAlpha = SkirtBendAlpha;
        // Logging is off here, so a cache check adds no tether-map line to the log.
        string path = MotionCachePath(g.Input, g, poses, TetherFor(g, poses, tetherAllCm, tetherMap, tetherPerVertex, false), settings, walls, sides);
        return path != null && File.Exists(path);
    }

    public async Task<Dictionary<string, BakeData>> BakeAllAsync(IReadOnlyList<Garment> garments, BodyPoses poses)
    {
        // The counter goes up for the whole run, and the finally block brings it down on success,
        // failure or cancellation alike.
        Interlocked.Increment(ref RunningForCheck);
        try
        {
            return await BakeAllStepsAsync(garments, poses);
        }
        finally
        {
            Interlocked.Decrement(ref RunningForCheck);
        }
    }

    /// <summary>
    /// 座面の箱があれば、スカートを座面の縁の外へ垂らす。
    /// </summary>
    private async Task<BakeData> SeatDrapeAsync(BakeData skirt)
    {
        // Without a seat box, the skirt is returned unchanged.
        if (SeatBox is not { } seat)
            return skirt;

        Stopwatch sw = Stopwatch.StartNew();
        // The drape runs on the thread pool, and its result replaces the input skirt.
        SeatDrape.Result res = await Task.Run(() => SeatDrape.Apply(skirt, seat.Item1, seat.Item2, _threads));
        Log?.Invoke($"[Bake] skirt: 座面の縁の外へ垂らした {sw.Elapsed.TotalSeconds:F1} 秒（延べ {res.Moved} 点・最大 {res.WorstCm:F2}cm）");
        return res.Bake;
    }

    internal (string Path, int Done, float[] Positions, string Note) PostBegin(string name, ulong[] hashes, int verts, params object[] keyParts)
    {
        // With resume off or no cache folder, the path is null and nothing is restored. PostSave
        // then does nothing for that path.
        if (!BakeResume.On || CacheDir == null)
            return (null, 0, null, "");

        string path = Path.Combine(PostRoot, "_resume", $"post_{name}_{Key(keyParts)}.bin");
        _postPaths[name] = (path, hashes);
        (int done, float[] positions, string note) = PostResume.Begin(path, hashes, verts, PostRoot);
        return (path, done, positions, note);
    }

    /// <summary>
    /// The trailing separator is trimmed first so that GetDirectoryName returns the parent folder.
    /// For example, "a/b/cache/" gives "a/b". CacheDir must not be null here.
    /// </summary>
    private string PostRoot => Path.GetDirectoryName(CacheDir.TrimEnd(Path.DirectorySeparatorChar));

    internal void PostSave(string path, ulong[] hashes, float[] positions, int verts, string garmentId)
    {
        if (path == null)
            return;
        // With no bake folder, the resume file is deleted, and a failed delete is ignored.
        if (BakeDir == null)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
            return;
        }
        try
        {
            // A failed save is logged and not rethrown, so post-processing goes on without a
            // resume point.
            PostResume.Save(path, hashes, positions, verts, PostRoot, BakeStore.BakePath(BakeDir, garmentId));
        }
        catch (Exception ex)
        {
            Log?.Invoke("[Bake] 後処理の控えを書けなかった（" + ex.Message + "）");
        }
    }

    private void FinishTick()
    {
        // The cancellation check comes before the count, so a cancelled run stops before it
        // records more progress.
        StopIfCancelled();
        Interlocked.Increment(ref _finish[0]);
    }

    private void FinishAdd(int n)
    {
        StopIfCancelled();
        if (n > 0)
            Interlocked.Add(ref _finish[0], n);
    }

    private IDisposable StartFinishing(string stage, int total)
    {
        // Each finishing stage starts a fresh counter, which the report loop reads.
        _finish = new int[1];
        // With nothing to count, no reporting starts and null is returned.
        if (total <= 0)
            return null;
        return StartReporting(stage, _finish, total, true);
    }

    private IDisposable StartReporting(string stage, int[] progress, int total, bool finishing = false)
    {
        // A zero-progress report goes out at once, before the background loop first runs.
        Report?.Invoke(new Progress(stage, 0, total, finishing));
        var cts = new CancellationTokenSource();
        Task.Run(() => ReportLoopAsync(stage, progress, total, finishing, cts.Token));
        // The returned object holds the loop's token source and is how the caller ends the loop.
        return new Stopper(cts);
    }

    /// <summary>
    /// The body part comes from the heaviest of a body vertex's four bone weights, and ties keep
    /// the lower slot.
    /// </summary>
    private string DominantBodyPart(int v)
    {
        int top = 0;
        for (int j = 1; j < 4; j++)
        {
            if (_bodySkinWeights[v * 4 + j] > _bodySkinWeights[v * 4 + top])
                top = j;
        }
        return PierceCheck.PartOf(_seed.Bones[_bodySkinIndices[v * 4 + top]].Name);
    }

    /// <summary>
    /// This uses the same lookup as DominantBodyPart.
    /// </summary>
    private string DominantBodyPartOf(int v)
    {
        int top = 0;
        for (int j = 1; j < 4; j++)
        {
            if (_bodySkinWeights[v * 4 + j] > _bodySkinWeights[v * 4 + top])
                top = j;
        }
        return PierceCheck.PartOf(_seed.Bones[_bodySkinIndices[v * 4 + top]].Name);
    }

    /// <summary>
    /// 焼く服ひとつぶん。落ち着かせた形と布の骨の重みを持つ。
    /// </summary>
    public sealed partial record Garment(GarmentSimInput Input, float[] Settled, int SettleFrames, float SettleNetCm, int[] ClothSkinIndices, float[] ClothSkinWeights, uint[] OrientedIndices, string WeightNote)
    {
        /// <summary>
        /// Both extra properties are init-only, so they can only be set when a Garment is created.
        /// </summary>
        public float[] LightSkinWeights { get; init; }

        public DressTiers Tiers { get; init; }

        /// <summary>服の種類（<see cref="RoleOf"/>）に、上着なら Layer、ズボンなら Leg の印を足したもの。</summary>
        public Role Role => RoleOf(Input.GarmentId) | (RoleOf(Input.GarmentId) == Role.OuterTop ? Role.Layer : 0)
            | (Input.GarmentId == "pants" ? Role.Leg : 0);
    }
}
