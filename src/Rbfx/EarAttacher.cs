/*
 * Attaches a left and a right ear model under an avatar's Head bone, reading colour, offset and
 * height data from a seed JSON file. EnsureModelsAsync must finish first: it copies the packaged
 * ear glb files into app data and converts them to mdl once, and TryAttach refuses to run until
 * PreparedDirectory is set. ReadInputs parses the seed once and yields the skin colours, per-side
 * shifts, a height-fit target with head-side triangles, and a head-shape key. TryAttach creates
 * the nodes, tints them, and places them either from a PlanAtRest result or by lifting and pushing
 * each ear via LiftAndPush. PlanAtRest only works after TryAttach has cached the ear vertices in
 * s_earVerts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 耳を、ボーン <c>Head</c> の下のノードとして付ける。
/// 色は、付け根の近くの体の頂点色の平均をリニアのまま使う。
/// 高さの目標があれば耳の上端をそこへ上げ、頭に埋もれた分を外へ押し出す。
/// </summary>
public static class EarAttacher
{
    /// <summary>付け根の近くの体の頂点色をこの半径で取る。</summary>
    public const float SampleRadiusCm = 3f;

    /// <summary>
    /// Side keys used throughout: "pos" mirrors the root offset's X, "neg" uses it as given, and
    /// every per-side dictionary and file name is keyed by these strings.
    /// </summary>
    public static readonly string[] Sides = { "pos", "neg" };

    /// <summary>付け根。<see cref="HeadContourDeformer.EarRootOffsetCm"/> が正。</summary>
    public static readonly Vector3 RootOffsetCm = HeadContourDeformer.EarRootOffsetCm;

    /// <summary>
    /// Child node names become "Ear_pos" and "Ear_neg".
    /// </summary>
    public const string NodeNamePrefix = "Ear_";

    /// <summary>
    /// Holds the first preparation task for the process lifetime, so a failed run (null result) is
    /// cached too and later calls never retry; only the first caller's log receives messages.
    /// </summary>
    private static Task<string>? s_prepare;

    /// <summary>耳のモデルのパスごとの頂点。一度読んだら使い回す。</summary>
    private static readonly ConcurrentDictionary<string, Vector3[]> s_earVerts =
        new ConcurrentDictionary<string, Vector3[]>(StringComparer.Ordinal);

    /// <summary>
    /// Glb→Model は重いので、一度だけ。
    /// </summary>
    public static Task<string> EnsureModelsAsync(Action<string>? log = null) =>
        s_prepare ??= PrepareAsync(log);

    /// <summary>用意できたディレクトリ。まだなら null。</summary>
    public static string? PreparedDirectory =>
        s_prepare is { IsCompletedSuccessfully: true } t ? t.Result : null;

    /// <summary>
    /// Fails as a whole: if either side's conversion fails it returns null at once, so
    /// PreparedDirectory stays null and TryAttach never sees a half-prepared directory.
    /// </summary>
    private static async Task<string?> PrepareAsync(Action<string>? log)
    {
        try
        {
            var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "ears");
            Directory.CreateDirectory(dir);
            foreach (var s in Sides)
            {
                // The packaged glb is copied out to a real file first, because the converter takes
                // file paths rather than a stream.
                var glb = Path.Combine(dir, $"ear_{s}_headlocal.glb");
                await using (var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync($"ears/ear_{s}_headlocal.glb"))
                await using (var dst = File.Create(glb))
                    await src.CopyToAsync(dst);
                // The mdl sits beside the glb with the same base name, which is the path TryAttach
                // and PlanAtRest rebuild from srcDir and the side.
                var mdl = Path.ChangeExtension(glb, ".mdl");
                var rc = RbfxBridge.ConvertGlbToMdl(glb, mdl);
                if (rc != RbfxApiResult.Ok || !File.Exists(mdl))
                {
                    log?.Invoke($"[EarAttacher] Glb→Model 変換失敗 rc={rc}, err={RbfxBridge.GetLastError()} {glb}");
                    return null;
                }
            }
            return dir;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[EarAttacher] 耳の用意に失敗: {ex.Message}");
            return null;
        }
    }

    /// <summary>左右の付け根の位置の肌色。<paramref name="headWidthScale"/> は装着と同じ頭幅の値。</summary>
    public static Dictionary<string, Vector3>? SampleSkinColors(string seedPath, float headWidthScale,
        Action<string>? log = null)
    {
        // Standalone version of section (1) of ReadInputs, using the same radius, lift and
        // mirroring, but it opens the file itself and takes the height target from TopTargetY. Any
        // missing data, length mismatch or empty sample yields null, and the ears then keep their
        // default colour.
        try
        {
            using var stream = File.OpenRead(seedPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            if (!root.TryGetProperty("body_mesh", out var body) ||
                !body.TryGetProperty("colors", out var bodyColors) ||
                !body.TryGetProperty("positions", out var bodyPos))
            {
                log?.Invoke("[EarAttacher] シードに体の頂点色が無い（顔を載せていない元のシード）。耳の色は既定のまま");
                return null;
            }

            // HeadTop（Z-up・m）を体の頂点と同じ (x, z, y) の cm へ。
            if (!root.TryGetProperty("base_empties", out var empties) ||
                !empties.TryGetProperty("HeadTop", out var top))
            {
                log?.Invoke("[EarAttacher] シードに base_empties.HeadTop が無い。耳の色は既定のまま");
                return null;
            }
            // The seed stores HeadTop in metres, Z-up, as (x, y, z); body vertices are in cm as
            // (x, up, depth), so axes 1 and 2 are swapped and scaled by 100, e.g. (0.01, 0.02,
            // 1.6) becomes (1, 160, 2).
            var HeadTop = new Vector3(
                top[0].GetSingle() * 100f,
                top[2].GetSingle() * 100f,
                top[1].GetSingle() * 100f);

            var pos = bodyPos.EnumerateArray().Select(e => e.GetSingle()).ToArray();
            var col = bodyColors.EnumerateArray().Select(e => e.GetSingle()).ToArray();
            // Positions are packed xyz and colours RGBA, so a valid seed has exactly four colour
            // floats per three position floats; alpha is read but never used.
            var n = pos.Length / 3;
            if (col.Length != n * 4)
                return null;

            // The radius grows with the head, e.g. 3 cm × 1.1 gives 3.3 cm.
            var r = SampleRadiusCm * headWidthScale;
            // 耳を上げる分だけ、付け根も上で見る。
            var lift = HeadContourDeformer.EarRaiseEstimateCm(HeadTop.Y, headWidthScale,
                TopTargetY(root));

            var result = new Dictionary<string, Vector3>();
            foreach (var s in Sides)
            {
                var root0 = RootOffsetCm * headWidthScale;
                if (s == "pos")
                    root0.X = -root0.X;            // 左右対称
                // The sample point moves up by the same estimated lift the ears will get, so the
                // colour comes from skin near where the ear will actually sit.
                root0.Y += lift;
                var target = HeadTop + root0;

                var sum = Vector3.Zero;
                var n0 = 0;
                for (int i = 0; i < n; i++)
                {
                    var p = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                    if (Vector3.Distance(p, target) > r)
                        continue;
                    sum += new Vector3(col[i * 4], col[i * 4 + 1], col[i * 4 + 2]);
                    n0++;
                }
                // One empty side rejects both, so the result is either two colours or null, never
                // just one.
                if (n0 == 0)
                {
                    log?.Invoke($"[EarAttacher] {s} の付け根 ({target.X:F1},{target.Y:F1},{target.Z:F1})cm の {r:F1}cm 以内に体の頂点が無い");
                    return null;
                }
                // Plain mean in linear space; conversion to sRGB happens only in ApplySkin and in
                // the log text.
                result[s] = sum / n0;
                log?.Invoke($"[EarAttacher] 肌色 {s}: {n0} 点の平均 リニア {result[s].X:F4} {result[s].Y:F4} {result[s].Z:F4} = sRGB {Rgb(result[s])}");
            }
            return result;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[EarAttacher] 肌色を読めなかった: {ex.Message}");
            return null;
        }
    }

    /// <summary>1 回の読み込みで集めた耳の入力。ファイルを開くのを 1 回にする。</summary>
    public sealed record Inputs(
        Dictionary<string, Vector3>? SkinLinear,
        Dictionary<string, Vector3>? ShiftCm,
        Fit? Fit,
        string HeadShapeKey);

    /// <summary>頭の形のキー。装着済みにも置いて、形が違うなら再表示を促す。</summary>
    internal static string HeadShapeKeyOf(float[] bodyPositions, float[]? facePositions)
    {
        // Builds a 64-bit hash by xor-ing each rounded coordinate into h and multiplying by a
        // fixed constant, then prints it as 16 hex digits. Rounding v*1000 makes the key ignore
        // changes below a thousandth, e.g. 12.3456 and 12.34561 both give 12346. Body positions
        // are mixed before face positions, so the same data in a different order gives a different
        // key.
        ulong h = 14695981039346656037UL;
        void Mix(float[] a)
        {
            foreach (var v in a)
            {
                h ^= (ulong)(long)MathF.Round(v * 1000f);   // 0.001cm で丸める
                h *= 1099511628211UL;
            }
        }
        Mix(bodyPositions);
        if (facePositions != null) Mix(facePositions);
        return h.ToString("x16");
    }

    /// <summary>1 回の読み込みで、<see cref="SampleSkinColors"/> と <see cref="ReadEarShiftCm"/> と
    /// <see cref="ReadFit"/> の値が集まる。</summary>
    public static Inputs ReadInputs(string seedPath, float headWidthScale, Action<string>? log = null)
    {
        // Each part below fills its own result independently; a missing piece leaves that part
        // null, and an exception keeps whatever was already computed before it, e.g. skin survives
        // a failure in section (2).
        Dictionary<string, Vector3>? skin = null;
        Dictionary<string, Vector3>? shift = null;
        Fit? fit = null;
        // Stays empty if body_mesh or its positions cannot be read, because GetProperty throws
        // before the key is computed.
        string headShapeKey = "";

        try
        {
            using var stream = File.OpenRead(seedPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            var bodyEl = root.GetProperty("body_mesh");
            var pos = bodyEl.GetProperty("positions").EnumerateArray()
                .Select(e => e.GetSingle()).ToArray();
            float[]? facePos = root.TryGetProperty("face_mesh", out var faceMesh) &&
                               faceMesh.TryGetProperty("positions", out var fp)
                ? fp.EnumerateArray().Select(e => e.GetSingle()).ToArray()
                : null;
            headShapeKey = HeadShapeKeyOf(pos, facePos);
            // The height target exists only when the seed has a face mesh; it gates both the
            // sampling lift and section (3).
            var headTopTarget = facePos != null ? HeadContourDeformer.EarTopTargetY(facePos) : (float?)null;

            // (1) 肌色
            Vector3? baseHeadTop = null;
            if (root.TryGetProperty("base_empties", out var emptiesR) &&
                emptiesR.TryGetProperty("HeadTop", out var topR))
            {
                baseHeadTop = new Vector3(
                    topR[0].GetSingle() * 100f, topR[2].GetSingle() * 100f, topR[1].GetSingle() * 100f);
            }
            if (root.GetProperty("body_mesh").TryGetProperty("colors", out var bodyColors) &&
                baseHeadTop.HasValue)
            {
                // This sampling repeats SampleSkinColors, but it reuses the positions already
                // parsed and the face-based target computed above.
                var HeadTop = baseHeadTop!.Value;
                var col = bodyColors.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                var n = pos.Length / 3;
                // A colour array of the wrong length skips sampling silently, with no log line.
                if (col.Length == n * 4)
                {
                    var r = SampleRadiusCm * headWidthScale;
                    var lift = HeadContourDeformer.EarRaiseEstimateCm(HeadTop.Y, headWidthScale,
                        headTopTarget);

                    var results = new Dictionary<string, Vector3>();
                    foreach (var s in Sides)
                    {
                        var root0 = RootOffsetCm * headWidthScale;
                        if (s == "pos")
                            root0.X = -root0.X;
                        root0.Y += lift;
                        var target = HeadTop + root0;

                        var sum = Vector3.Zero;
                        var n0 = 0;
                        for (int i = 0; i < n; i++)
                        {
                            var p = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                            if (Vector3.Distance(p, target) > r)
                                continue;
                            sum += new Vector3(col[i * 4], col[i * 4 + 1], col[i * 4 + 2]);
                            n0++;
                        }
                        if (n0 == 0)
                        {
                            log?.Invoke($"[EarAttacher] {s} の付け根 ({target.X:F1},{target.Y:F1},{target.Z:F1})cm の {r:F1}cm 以内に体の頂点が無い");
                            // Abandons the loop with a null dictionary, so skin becomes null and
                            // both ears keep the default colour.
                            results = null!;
                            break;
                        }
                        results[s] = sum / n0;
                        log?.Invoke($"[EarAttacher] 肌色 {s}: {n0} 点の平均 リニア {results[s].X:F4} {results[s].Y:F4} {results[s].Z:F4} = sRGB {Rgb(results[s])}");
                    }
                    skin = results;
                }
            }
            else if (log is { } log1)
            {
                log1("[EarAttacher] シードに体の頂点色か HeadTop が無い。耳の色は既定のまま");
            }

            // (2) 耳の付け根のずれ
            if (root.TryGetProperty("head_contour", out var contour) &&
                contour.TryGetProperty("ear_shift_cm", out var shiftEl))
            {
                var s0 = new Dictionary<string, Vector3>();
                foreach (var s in Sides)
                {
                    if (shiftEl.TryGetProperty(s, out var arr) && arr.GetArrayLength() == 3)
                        s0[s] = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
                }
                // Both sides must be present, each as a three-element array; a single valid side
                // is discarded.
                if (s0.Count == 2)
                    shift = s0;
            }

            // (3) 頭の側面の三角形
            if (HeadContourDeformer.EarRaiseOn && headTopTarget.HasValue && baseHeadTop.HasValue)
            {
                var HeadTop = baseHeadTop!.Value;
                // Indices are read as doubles and then truncated to int, so whole-number JSON
                // values are accepted in any numeric format.
                var idx = bodyEl.GetProperty("indices").EnumerateArray().Select(e => (int) e.GetDouble()).ToArray();
                var tris = new List<(Vector3 A, Vector3 B, Vector3 C)>();
                Vector3 P(int v) => new(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
                var headTopY = HeadTop.Y;
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    var A = P(idx[t]);
                    var B = P(idx[t + 1]);
                    var C = P(idx[t + 2]);
                    // Drops triangles whose centroid lies within 3 cm of the midline X = 0,
                    // leaving the two sides of the head.
                    if (MathF.Abs(A.X + B.X + C.X) / 3f <= 3f)
                        continue;               // 正中の帯
                    var centroidY = (A.Y + B.Y + C.Y) / 3f;
                    // Keeps a band of the head side between 2 and 24 cm below the top, e.g. with
                    // headTopY = 160 only centroids strictly between 136 and 158 pass.
                    if (centroidY >= headTopY - 2f || centroidY <= headTopY - 24f)
                        continue;               // 頭頂の近く / 頭より下
                    tris.Add((A, B, C));
                }
                fit = new Fit(headTopTarget.Value, tris.ToArray());
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"[EarAttacher] 耳の入力を読めなかった（既定で付ける）: {ex.Message}");
        }
        return new Inputs(skin, shift, fit, headShapeKey);
    }

    /// <summary>耳の上端の高さの目標（cm）と、埋もれを測る頭の側面の三角形。</summary>
    public sealed record Fit(float TopTargetY, (Vector3 A, Vector3 B, Vector3 C)[] HeadTriangles);

    /// <summary>
    /// 耳の上端の高さの目標と頭の側面の三角形を、シードから読む。無ければ null（従来のまま付ける）。
    /// </summary>
    public static Fit? ReadFit(string seedPath, Action<string>? log = null)
    {
        // Builds the same Fit as section (3) of ReadInputs from a separate file read; it returns
        // null when the raise switch is off, when there is no face mesh, or when HeadTop is
        // missing.
        if (!HeadContourDeformer.EarRaiseOn)
            return null;
        try
        {
            using var stream = File.OpenRead(seedPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            if (TopTargetY(root) is not float topTargetY)
                return null;

            if (!root.TryGetProperty("base_empties", out var empties) ||
                !empties.TryGetProperty("HeadTop", out var top))
                return null;
            // Index 2 of the Z-up HeadTop is the height, matching HeadTop.Y after the axis swap
            // elsewhere.
            var headTopY = top[2].GetSingle() * 100f;

            var body = root.GetProperty("body_mesh");
            var pos = body.GetProperty("positions").EnumerateArray().Select(e => e.GetSingle()).ToArray();
            var idx = body.GetProperty("indices").EnumerateArray().Select(e => (int)e.GetDouble()).ToArray();
            Vector3 P(int v) => new(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
            var tris = new List<(Vector3 A, Vector3 B, Vector3 C)>();
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                var A = P(idx[t]); var B = P(idx[t + 1]); var C = P(idx[t + 2]);
                if (MathF.Abs(A.X + B.X + C.X) / 3f <= 3f)
                    continue;                                    // 正中の帯
                var centroidY = (A.Y + B.Y + C.Y) / 3f;
                if (centroidY >= headTopY - 2f || centroidY <= headTopY - 24f)
                    continue;                                    // 頭頂の近く / 頭より下
                tris.Add((A, B, C));
            }
            return new Fit(topTargetY, tris.ToArray());
        }
        catch (Exception ex)
        {
            log?.Invoke($"[EarAttacher] 耳の高さの目標を読めなかった: {ex.Message}");
            return null;
        }
    }

    /// <summary>耳の上端の高さの目標（cm）。顔のメッシュが無ければ null（従来のまま付ける）。</summary>
    private static float? TopTargetY(JsonElement root)
    {
        // Only the face mesh positions feed the target; body data plays no part here.
        if (!root.TryGetProperty("face_mesh", out var faceMesh) ||
            !faceMesh.TryGetProperty("positions", out var fp))
            return null;
        return HeadContourDeformer.EarTopTargetY(fp.EnumerateArray().Select(e => e.GetSingle()).ToArray());
    }

    /// <summary>
    /// Returns the per-side root shift in seed-space cm, or null unless both sides have exactly
    /// three components.
    /// </summary>
    public static Dictionary<string, Vector3>? ReadEarShiftCm(string seedPath, Action<string>? log = null)
    {
        try
        {
            using var stream = File.OpenRead(seedPath);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            if (!root.TryGetProperty("head_contour", out var contour) ||
                !contour.TryGetProperty("ear_shift_cm", out var shift))
                return null;
            var result = new Dictionary<string, Vector3>();
            foreach (var s in Sides)
            {
                if (shift.TryGetProperty(s, out var arr) && arr.GetArrayLength() == 3)
                    result[s] = new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
            }
            return result.Count == 2 ? result : null;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[EarAttacher] 耳の付け根のずれを読めなかった: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns false only for missing preparation or a missing Head bone; per-side failures set
    /// allOk false but let the other side proceed. Every created node goes into earNodes even if
    /// its model later fails to load, so Detach can still remove it.
    /// </summary>
    internal static bool TryAttach(
        ulong bodyNodeHandle,
        float unitsPerMeter,
        float headWidthScale,
        Dictionary<string, Vector3>? skinLinear,
        string workDirectory,
        List<ulong> earNodes,
        Action<string>? log = null,
        Dictionary<string, Vector3>? shiftCm = null,
        List<ulong>? earModels = null,
        Fit? fit = null,
        SkinnedPose? restPose = null,
        IReadOnlyDictionary<string, (Vector3 Place, string Tag)>? planned = null)
    {
        var srcDir = PreparedDirectory;
        if (srcDir == null)
        {
            log?.Invoke("[EarAttacher] 耳のモデルがまだ用意されていない（EnsureModelsAsync を先に待つこと）");
            return false;
        }
        if (!WigAttacher.TryFindNodeByName(bodyNodeHandle, "Head", out var boneNode, 12))
        {
            log?.Invoke("[EarAttacher] ボーン 'Head' のノードが見つからない");
            return false;
        }

        // 前の装着で作ったマテリアルのファイルを掃除する。
        if (Directory.Exists(workDirectory))
        {
            // Only files matching the ear material pattern are removed; ApplySkin writes a new
            // timestamped file on every call, so without this sweep they would pile up.
            foreach (var f in Directory.EnumerateFiles(workDirectory, "ear_*.material.xml"))
            {
                try { File.Delete(f); } catch { /* 消せなければ次の機会に */ }
            }
        }

        var allOk = true;
        // 耳の倍率。単位の換算に頭幅の倍率を掛ける。
        var xyScale = unitsPerMeter * headWidthScale;
        var log2 = "";
        // 静止姿勢の Head の変換。読めたら、シード・スペースのずれはこれで頭ローカルへ移す。
        Matrix4x4? headRest = null;
        if (restPose != null)
        {
            // With a rest matrix, both placement and the height probe use the rest pose, so the
            // result does not depend on the avatar's current animation.
            if (restPose.TryRestMatrix("Head", out var m))
                headRest = m;
            else
                log?.Invoke("[EarAttacher] 静止の Head の変換を読めないので、いまの姿勢で置く");
        }
        foreach (var side in Sides)
        {
            var earMdlPath = Path.Combine(srcDir, $"ear_{side}_headlocal.mdl");

            if (RbfxBridge.NodeCreateChild(boneNode, NodeNamePrefix + side, out var earNode) != RbfxApiResult.Ok ||
                !RbfxSceneUtilities.IsHandleValid(earNode))
            {
                log?.Invoke($"[EarAttacher] NodeCreateChild 失敗 err={RbfxBridge.GetLastError()}");
                allOk = false;
                continue;
            }
            earNodes.Add(earNode);

            if (RbfxBridge.NodeAttachStaticModel(earNode, out var smHandle) != RbfxApiResult.Ok ||
                RbfxBridge.StaticModelSetModelPath(smHandle, earMdlPath) != RbfxApiResult.Ok)
            {
                log?.Invoke($"[EarAttacher] モデルを付けられない err={RbfxBridge.GetLastError()} {earMdlPath}");
                allOk = false;
                continue;
            }
            earModels?.Add(smHandle);

            if (skinLinear != null && skinLinear.TryGetValue(side, out var linear))
                ApplySkin(smHandle, linear, workDirectory, side, log);

            // 耳の頂点は一度だけ読んで使い回す（PlanAtRest でも使う）。
            if (!s_earVerts.ContainsKey(earMdlPath))
            {
                var rc = RbfxSceneUtilities.TryGetMeshDataFromStaticModel(
                    smHandle, 0, out var v0, out _, out _, _ => { });
                if (rc == RbfxApiResult.Ok && v0.Count > 0)
                    s_earVerts[earMdlPath] = v0.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();
            }

            // A plan skips shift and fit work entirely; its Place is already in head-local units.
            if (planned != null && planned.TryGetValue(side, out var plan))
            {
                // 置く場所は、静止の Head で前もって決めたものを使う。
                RbfxBridge.NodeSetPosition(earNode, new RbfxVector3(plan.Place.X, plan.Place.Y, plan.Place.Z));
                RbfxBridge.NodeSetScale(earNode, new RbfxVector3(xyScale, xyScale, xyScale));
                log2 += plan.Tag;
                RbfxBridge.NodeSetEnabled(earNode, 1);
                continue;
            }

            // 付け根のずれ。値はシード・スペースの cm。
            var shiftS = shiftCm != null && shiftCm.TryGetValue(side, out var sv) ? sv : Vector3.Zero;
            // The log shows mm, so cm values are multiplied by 10, e.g. 0.25 cm prints as 2.5mm.
            if (ScalarVector3.LengthSquared(shiftS) > 0)
                log2 += $" {side} ずれ ({shiftS.X * 10f:F1},{shiftS.Y * 10f:F1},{shiftS.Z * 10f:F1})mm";
            // The node is placed at the shifted position before probing, because the current-pose
            // probe reads the ear from the live node.
            RbfxBridge.NodeSetPosition(earNode, SeedToHeadLocal(shiftS));
            RbfxBridge.NodeSetScale(earNode, new RbfxVector3(xyScale, xyScale, xyScale));

            // 高さの目標があれば、上端をそこへ上げて、埋もれた分を外へ出す。
            if (fit != null &&
                (headRest is { } restM
                    ? EarHeightProbe.EarInSeedAtRest(restM, SeedToHeadLocal(shiftS), xyScale, smHandle)
                    : EarHeightProbe.EarInSeed(bodyNodeHandle, earNode, smHandle)) is { Length: > 0 } ear)
            {
                var (lift, tag) = LiftAndPush(ear, fit, side);
                // The lift is added to the shift in seed space and converted again, rather than
                // adding two converted vectors.
                RbfxBridge.NodeSetPosition(earNode, SeedToHeadLocal(shiftS + lift));
                log2 += tag;
            }
            RbfxBridge.NodeSetEnabled(earNode, 1);
        }

        // シード・スペース cm → 頭ローカル。静止の Head が読めればその回転で、
        // 読めなければ体と Head のいまの回転の逆で戻す。
        RbfxVector3 SeedToHeadLocal(Vector3 v)
        {
            // A zero shift returns the origin at once, skipping rotation lookups.
            if (ScalarVector3.LengthSquared(v) == 0)
                return new RbfxVector3(0, 0, 0);
            if (headRest is { } hr)
            {
                // X is negated and cm become engine units via unitsPerMeter/100, e.g. 2 cm at 100
                // units per metre is 2 units; the product with the transposed upper 3×3 of the
                // rest matrix undoes its rotation when that block is a pure rotation.
                var x = -v.X * unitsPerMeter / 100f;
                var y = v.Y * unitsPerMeter / 100f;
                var z = v.Z * unitsPerMeter / 100f;
                return new RbfxVector3(
                    x * hr.M11 + y * hr.M12 + z * hr.M13,
                    x * hr.M21 + y * hr.M22 + z * hr.M23,
                    x * hr.M31 + y * hr.M32 + z * hr.M33);
            }
            // Without the Head's world rotation there is no way to map the shift, so the ear stays
            // at the bone origin.
            if (RbfxBridge.NodeGetWorldRotation(boneNode, out var headRot) != RbfxApiResult.Ok)
                return new RbfxVector3(0, 0, 0);
            var b = new RbfxVector3(
                -v.X * unitsPerMeter / 100f,
                 v.Y * unitsPerMeter / 100f,
                 v.Z * unitsPerMeter / 100f);
            if (RbfxBridge.NodeGetWorldRotation(bodyNodeHandle, out var bodyRot) == RbfxApiResult.Ok)
                b = RotateByInverse(new RbfxQuaternion(bodyRot.W, -bodyRot.X, -bodyRot.Y, -bodyRot.Z), b);
            return RotateByInverse(headRot, b);
        }

        if (log != null)
            log($"[EarAttacher] 耳を装着 倍率={xyScale:F2}（単位 {unitsPerMeter:F0} × 頭幅 {headWidthScale:F4}）"
            + (skinLinear == null ? " 色は既定" : " 色は付け根まわりの体の頂点色") + log2);
        return allOk;
    }

    /// <summary>静止姿勢で、左右の耳を置く場所（頭ローカル）。耳の頂点がまだ読めていなければ null。</summary>
    internal static Dictionary<string, (Vector3 Place, string Tag)>? PlanAtRest(
        Matrix4x4 headRest, float unitsPerMeter, float headWidthScale,
        Dictionary<string, Vector3>? shiftCm, Fit? fit)
    {
        // Computes the same placements as the fit path of TryAttach, but entirely from the rest
        // matrix and cached vertices, without touching any node; the result is meant for
        // TryAttach's planned argument.
        var srcDir = PreparedDirectory;
        if (srcDir == null) return null;
        var xyScale = unitsPerMeter * headWidthScale;

        // シード・スペース cm → 頭ローカル（静止の Head の回転で）
        static RbfxVector3 SeedToHeadLocal(Vector3 v, Matrix4x4 hr, float unitsPerMeter)
        {
            // Same conversion as the rest-matrix branch inside TryAttach, made static so it
            // captures nothing.
            if (ScalarVector3.LengthSquared(v) == 0) return new RbfxVector3(0, 0, 0);
            var shift = new RbfxVector3(-v.X * unitsPerMeter / 100f, v.Y * unitsPerMeter / 100f, v.Z * unitsPerMeter / 100f);
            return new RbfxVector3(
                shift.X * hr.M11 + shift.Y * hr.M12 + shift.Z * hr.M13,
                shift.X * hr.M21 + shift.Y * hr.M22 + shift.Z * hr.M23,
                shift.X * hr.M31 + shift.Y * hr.M32 + shift.Z * hr.M33);
        }

        var result = new Dictionary<string, (Vector3 Place, string Tag)>(StringComparer.Ordinal);
        foreach (var side in Sides)
        {
            // Both sides must already be cached; one missing side returns null rather than a half
            // plan.
            if (!s_earVerts.TryGetValue(Path.Combine(srcDir, $"ear_{side}_headlocal.mdl"), out var ear))
                return null;   // 耳の頂点がまだ無い

            var tag = "";
            var shiftS = shiftCm != null && shiftCm.TryGetValue(side, out var sv) ? sv : Vector3.Zero;
            if (ScalarVector3.LengthSquared(shiftS) > 0)
                tag = $" {side} ずれ ({shiftS.X * 10f:F1},{shiftS.Y * 10f:F1},{shiftS.Z * 10f:F1})mm";
            var lv = SeedToHeadLocal(shiftS, headRest, unitsPerMeter);
            if (fit != null &&
                EarHeightProbe.EarInSeedAtRest(headRest, lv, xyScale, ear) is { Length: > 0 } head)
            {
                var (lift, t) = LiftAndPush(head, fit, side);
                lv = SeedToHeadLocal(shiftS + lift, headRest, unitsPerMeter);
                tag += t;
            }
            result[side] = (new Vector3(lv.X, lv.Y, lv.Z), tag);
        }
        return result;
    }

    /// <summary>耳の頂点（シード・スペース cm）から、上端を高さの目標へ上げる量と、頭に埋もれた分を外へ出す量。</summary>
    private static (Vector3 Place, string Tag) LiftAndPush(Vector3[] ear, Fit fit, string side)
    {
        // Raise is target minus current top, e.g. target 170.0 and top 168.5 give +1.5 cm; a
        // negative value lowers the ear.
        var topY = ear.Max(p => p.Y);
        var raise = fit.TopTargetY - topY;

        // 深さは耳の中心（左右は 0 に寄せる）から測る。
        var center = ear.Aggregate(Vector3.Zero, (a, b) => a + b) / ear.Length;
        // Zeroing X moves the reference point onto the midline, so depths are measured from inside
        // the head rather than from the ear itself.
        center.X = 0;

        // 上げる前と後の深さの差の中央値だけ外へ出す。向きは上げた後の外向きの和。
        var shift1 = EarHeightProbe.SignedDepths(ear, fit.HeadTriangles, center, out _);
        var lifted = ear.Select(p => p + new Vector3(0, raise, 0)).ToArray();
        var shift2 = EarHeightProbe.SignedDepths(lifted, fit.HeadTriangles, center, out var cleaned2);
        var pullDirs = new List<float>();
        var pullAvgDir = Vector3.Zero;
        for (int i = 0; i < ear.Length; i++)
        {
            if (shift1[i] < 0) continue;                       // 埋もれていない
            // Each buried vertex records how much the raise changed its depth, and the outward
            // direction is accumulated from the lifted result.
            pullDirs.Add(shift1[i] - shift2[i]);
            pullAvgDir += cleaned2[i];
        }
        var pullDist = 0f;
        if (pullDirs.Count > 0 && ScalarVector3.LengthSquared(pullAvgDir) > 0)
        {
            pullDirs.Sort();
            // The median is taken from the sorted list, with the upper middle for even counts,
            // e.g. [-1, 0.2, 0.5] gives 0.2, and negative medians are clamped to zero.
            pullDist = MathF.Max(0, pullDirs[pullDirs.Count / 2]);
            pullAvgDir = ScalarVector3.Normalize(pullAvgDir);
        }

        var pull = pullAvgDir * pullDist;
        // The vertical part of the push is replaced by the raise, so only the horizontal component
        // of the outward direction survives.
        pull.Y = raise;
        return (pull, $" {side} 上端 {topY:F2}→{fit.TopTargetY:F2}cm（{raise:+0.00;-0.00}）・外へ {pullDist * 10f:F1}mm（{pullAvgDir.X:F2},{pullAvgDir.Y:F2},{pullAvgDir.Z:F2}）");
    }

    /// <summary>
    /// Destroys only nodes whose handles are still valid, then empties the list; earModels is not
    /// touched here.
    /// </summary>
    internal static void Detach(List<ulong> earNodes)
    {
        foreach (var n in earNodes)
        {
            if (!RbfxSceneUtilities.IsHandleValid(n))
                continue;
            RbfxBridge.DestroyNode(n);
        }
        earNodes.Clear();
    }

    /// <summary>リニアの肌色（0–1）を sRGB にして、耳のマテリアルの拡散色にする。</summary>
    private static void ApplySkin(ulong model, Vector3 linear, string workDirectory, string side, Action<string>? log)
    {
        // Writes a one-parameter material file with the sRGB colour and opaque alpha, loads it,
        // and binds it to the model; the tick-based name makes each file unique.
        Directory.CreateDirectory(workDirectory);
        var sRgb = ToSrgb(linear);
        var dir = workDirectory;
        var xmlPath = Path.Combine(dir, $"ear_{side}_{DateTime.UtcNow.Ticks}.material.xml");
        File.WriteAllText(xmlPath,
            "<material>\n" +
            "    <technique name=\"Techniques/NoTexture.xml\" />\n" +
            $"    <parameter name=\"MatDiffColor\" value=\"{F(sRgb.X)} {F(sRgb.Y)} {F(sRgb.Z)} 1\" />\n" +
            "</material>\n");

        if (RbfxBridge.MaterialCreateFromPath(xmlPath, out var matHandle) != RbfxApiResult.Ok ||
            RbfxBridge.StaticModelSetMaterialHandle(model, matHandle) != RbfxApiResult.Ok)
            log?.Invoke($"[EarAttacher] 耳のマテリアルを設定できない err={RbfxBridge.GetLastError()}");
        // mdl にバインドされたあとは、リソース・キャッシュが保持する（顔と同じ扱い）。
        if (RbfxSceneUtilities.IsHandleValid(matHandle))
            RbfxBridge.MaterialDestroy(matHandle);
    }

    /// <summary>q⁻¹ · v · q（ヘッド回転の逆回転）。</summary>
    private static RbfxVector3 RotateByInverse(RbfxQuaternion q, RbfxVector3 v)
    {
        // 単位四元数の逆 ＝ 共役
        float qx = -q.X, qy = -q.Y, qz = -q.Z, qw = q.W;

        // r = v + 2*(q_w * (q_v × v) + q_v × (q_v × v))
        float tx = 2f * (qy * v.Z - qz * v.Y);
        // For the conjugate (qx, qy, qz, qw) this forms t = 2·(q_v × v), then r = v + qw·t + q_v ×
        // t, which assumes q is a unit quaternion.
        float ty = 2f * (qz * v.X - qx * v.Z);
        float tz = 2f * (qx * v.Y - qy * v.X);

        float rx = v.X + qw * tx + (qy * tz - qz * ty);
        float ry = v.Y + qw * ty + (qz * tx - qx * tz);
        float rz = v.Z + qw * tz + (qx * ty - qy * tx);

        return new RbfxVector3(rx, ry, rz);
    }

    /// <summary>
    /// Applies the sRGB transfer curve per channel: linear below 0.0031308, a 1/2.4 power above,
    /// with no clamp on either end.
    /// </summary>
    private static Vector3 ToSrgb(Vector3 lin)
    {
        static float S(float c) => c <= 0.0031308f ? 12.92f * c : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        return new Vector3(S(lin.X), S(lin.Y), S(lin.Z));
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the device locale, and
    /// trailing zeros are dropped after at most five decimals.
    /// </summary>
    private static string F(float v) =>
        v.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces a 0–255 triplet for log lines only; inputs above 1 give values over 255 because
    /// nothing clamps them.
    /// </summary>
    private static string Rgb(Vector3 lin)
    {
        static int S(float c) => (int)Math.Round(255f * (c <= 0.0031308f
            ? 12.92f * c : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f));
        return $"({S(lin.X)},{S(lin.Y)},{S(lin.Z)})";
    }
}
