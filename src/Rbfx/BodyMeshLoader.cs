/*
 * Reads and edits the metadata of body seed JSON files, measures head width from their skinning
 * data, and turns a seed or character JSON into a native .mdl through RbfxBridge. TryPrepareMdl
 * drives the flow: it copies the source into a work folder, places the rig definition beside it,
 * writes a target height into the copy when needed, writes the elbow sidecar, then calls the
 * native converter. Every reader parses the file afresh and returns null on a missing file,
 * missing key or parse error instead of throwing. LastElbowNote is static state that each seed
 * conversion overwrites, and DeleteOlderConversions removes numbered leftovers beside a kept .mdl.
 */
using System.Text;
using System.Text.Json;
using NorroRia.Storage;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 体メッシュのシード json を読み書きし、RbfxBridge で .mdl へ変換する。
/// </summary>
public static class BodyMeshLoader
{
    /// <summary>
    /// One bundled body: its id, the mesh name, and the seed path built from the id by JsonPathFor.
    /// </summary>
    public readonly record struct BodyPattern(string BodyId, string MeshName, string JsonPath);

    /// <summary>
    /// Each body id gets its own folder under AppStoragePaths.BodyMesh, always holding a file with
    /// the same fixed seed name.
    /// </summary>
    private static string JsonPathFor(string bodyId)
        => Path.Combine(AppStoragePaths.BodyMesh, bodyId, "body_seed.rbfxseed.json");

    /// <summary>
    /// JSON metadata の height_cm を読む。
    /// </summary>
    public static float? TryGetNativeHeightCm(string jsonPath) => TryGetMetadataFloat(jsonPath, "height_cm");

    /// <summary>
    /// metadata の target_height_cm を読む。
    /// </summary>
    public static float? TryGetTargetHeightCm(string jsonPath) => TryGetMetadataFloat(jsonPath, "target_height_cm");

    /// <summary>metadata の arms_follow_torso_ratio を読む（無ければ true）。</summary>
    public static bool GetArmsFollowTorsoRatio(string jsonPath)
        => TryGetMetadataBoolean(jsonPath, "arms_follow_torso_ratio") ?? true;

    /// <summary>
    /// Returns null unless the root has a "metadata" object whose field is a JSON number; a string
    /// such as "165" also gives null, and any read or parse exception is swallowed into null.
    /// </summary>
    private static float? TryGetMetadataFloat(string jsonPath, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
        {
            return default;
        }
        try
        {
            using var fs = File.OpenRead(jsonPath);
            using var doc = JsonDocument.Parse(fs);
            if (!doc.RootElement.TryGetProperty("metadata", out var meta) || meta.ValueKind != JsonValueKind.Object)
            {
                return default;
            }
            return meta.TryGetProperty(fieldName, out var h) && h.ValueKind == JsonValueKind.Number ? (float?)h.GetSingle() : null;
        }
        catch { return default; }
    }

    /// <summary>
    /// 頭サイズの実測。対象ボーン（既定 Head）に重み 0.5 超で支配される頂点の X 最小〜最大幅を返す。
    /// 該当頂点が 64 未満なら null。
    /// </summary>
    public static float? TryMeasureHeadWidthCm(string jsonPath, string boneName = "Head")
    {
        // Null and blank paths are rejected before any file access, so the try block only has to
        // deal with read and parse failures.
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
        {
            return default;
        }
        try
        {
            using var fs = File.OpenRead(jsonPath);
            using var doc = JsonDocument.Parse(fs);
            var root = doc.RootElement;
            if (!root.TryGetProperty("skeleton", out var skel)
                || !skel.TryGetProperty("bones", out var bones)
                || bones.ValueKind != JsonValueKind.Array)
            {
                return default;
            }
            // The bone's index is its position in the skeleton's bones array, which is how
            // bone_indices refers to bones; the first bone whose name matches exactly, case
            // included, wins.
            int index = -1, idx = 0;
            foreach (var b in bones.EnumerateArray())
            {
                if (b.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    && string.Equals(n.GetString(), boneName, StringComparison.Ordinal))
                {
                    index = idx;
                    break;
                }
                idx++;
            }
            if (index < 0) return default;
            if (!root.TryGetProperty("body_mesh", out var bm)
                || !bm.TryGetProperty("positions", out var pos)
                || !bm.TryGetProperty("bone_indices", out var bi)
                || !bm.TryGetProperty("bone_weights", out var bw))
            {
                return default;
            }
            // The arrays are flat: positions hold x, y, z per vertex, and indices and weights hold
            // four influences per vertex, so 100 vertices need 300 positions and 400 entries in
            // each of the other two arrays.
            var p = pos.EnumerateArray().ToArray();
            var i = bi.EnumerateArray().ToArray();
            var w = bw.EnumerateArray().ToArray();
            int vn = p.Length / 3;
            // Any mismatch in the array lengths gives null, so the loop never reads past the end
            // of an array.
            if (vn <= 0 || i.Length != vn * 4 || w.Length != vn * 4) return default;
            float min = float.MaxValue, max = float.MinValue;
            int hit = 0;
            for (int v = 0; v < vn; v++)
            {
                bool owns = false;
                for (int k = 0; k < 4; k++)
                {
                    // A vertex counts only if one of its four slots names the bone with a weight
                    // strictly above 0.5; an entry that is not an integer or not a number throws
                    // and ends in null through the catch.
                    if (i[v * 4 + k].GetInt32() == index && w[v * 4 + k].GetSingle() > 0.5f) { owns = true; break; }
                }
                if (!owns) continue;
                // Only X, the first of the three coordinates, is measured, so the result is a
                // width along X in the mesh's own units.
                float x = p[v * 3].GetSingle();
                if (x < min) min = x;
                if (x > max) max = x;
                hit++;
            }
            // With fewer than 64 owned vertices the span is left unreported; otherwise, for
            // example, X values from -7.5 to 7.5 give 15.
            return hit < 64 ? default : (float?)(max - min);
        }
        catch { return default; }
    }

    private static bool? TryGetMetadataBoolean(string jsonPath, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
        {
            return default;
        }
        try
        {
            using var fs = File.OpenRead(jsonPath);
            using var doc = JsonDocument.Parse(fs);
            if (!doc.RootElement.TryGetProperty("metadata", out var meta) || meta.ValueKind != JsonValueKind.Object)
            {
                return default;
            }
            // Only the JSON literals true and false count; a string "true" or the number 1 gives
            // null, which GetArmsFollowTorsoRatio turns into true.
            return meta.TryGetProperty(fieldName, out var p)
                && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)
                ? (bool?)p.GetBoolean()
                : null;
        }
        catch { return default; }
    }

    /// <summary>
    /// body_seed の metadata に target_height_cm と追従フラグを書き込んで保存する
    /// （他のキーは温存する）。
    /// </summary>
    public static bool TryWriteTargetHeightCm(string jsonPath, float targetHeightCm, bool headFollowsTorso, bool armsFollowTorso)
    {
        try
        {
            // The whole file is read and parsed before anything is written, so a parse or read
            // failure leaves the file untouched and returns false.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(jsonPath));
            using var ms = new MemoryStream();
            // The writer sits in its own using block so that disposing it flushes into the stream
            // before ms.ToArray reads the bytes.
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Top-level properties are copied in their original order, and only a metadata
                    // value that is an object is rebuilt.
                    if (prop.NameEquals("metadata") && prop.Value.ValueKind == JsonValueKind.Object)
                    {
                        writer.WritePropertyName("metadata");
                        writer.WriteStartObject();
                        foreach (var m in prop.Value.EnumerateObject())
                        {
                            // The three keys are skipped here and appended after the loop, so each
                            // appears exactly once whether or not it was already there.
                            if (m.NameEquals("target_height_cm")
                                || m.NameEquals("head_follows_torso_ratio")
                                || m.NameEquals("arms_follow_torso_ratio"))
                            {
                                continue;
                            }
                            m.WriteTo(writer);
                        }
                        writer.WriteNumber("target_height_cm", targetHeightCm);
                        writer.WriteBoolean("head_follows_torso_ratio", headFollowsTorso);
                        writer.WriteBoolean("arms_follow_torso_ratio", armsFollowTorso);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
            File.WriteAllBytes(jsonPath, ms.ToArray());
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// workDir に rigdef-1.json を置く。シードの隣に無ければ既定の rigdef を使い、
    /// 既にあって同じ大きさなら写さない。
    /// </summary>
    public static void EnsureRigDefinitionBeside(string sourceJsonPath, string workDir)
    {
        var dest = Path.Combine(workDir, "rigdef-1.json");
        // GetDirectoryName gives null for a root path, and in that case the work folder itself is
        // searched for the rig definition.
        var srcDir = Path.GetDirectoryName(sourceJsonPath) ?? workDir;
        var sibling = Path.Combine(srcDir, "rigdef-1.json");
        if (!File.Exists(sibling))
        {
            sibling = BodyAssetInstaller.RigDefinitionPath;
        }
        // The full-path check stops the file being copied onto itself when the source already sits
        // in workDir; if neither the sibling nor the default rig definition exists, nothing is
        // copied.
        if (File.Exists(sibling) && !string.Equals(
                Path.GetFullPath(sibling), Path.GetFullPath(dest), StringComparison.Ordinal))
        {
            // Only presence and byte length are compared, so an existing copy of equal size is
            // left as it is.
            if (!File.Exists(dest) || new FileInfo(dest).Length != new FileInfo(sibling).Length)
            {
                File.Copy(sibling, dest, overwrite: true);
            }
        }
    }

    /// <summary>
    /// json を workDir へ複製し、必要なら身長 metadata を書き込み、.mdl へ変換する。
    /// </summary>
    public static bool TryPrepareMdl(
        string sourceJsonPath,
        float? targetHeightCm,
        string workDir,
        out string mdlPath,
        out string error,
        bool headFollowsTorso = false,
        bool armsFollowTorso = false)
    {
        mdlPath = "";
        error = "";

        if (string.IsNullOrWhiteSpace(sourceJsonPath) || !File.Exists(sourceJsonPath))
        {
            error = "BaseBody json が見つかりません: " + sourceJsonPath
                + "（先に export_rbfx_seed_bundle.py を実行してください）";
            return false;
        }

        bool isSeedJson = sourceJsonPath.EndsWith(".rbfxseed.json", StringComparison.OrdinalIgnoreCase);
        bool isCharJson = sourceJsonPath.EndsWith(".rbfxchar.json", StringComparison.OrdinalIgnoreCase);
        if (!isSeedJson && !isCharJson)
        {
            error = ".rbfxseed.json / .rbfxchar.json 以外は不可: "
                + Path.GetFileName(sourceJsonPath);
            return false;
        }

        string jsonPath;
        string localMdlPath;
        try
        {
            // Copying into workDir first means the height edit and the conversion below change
            // only the copy and never the source file.
            Directory.CreateDirectory(workDir);
            var sourceFileName = Path.GetFileName(sourceJsonPath);
            if (string.IsNullOrWhiteSpace(sourceFileName))
            {
                sourceFileName = $"picked_{DateTime.Now:yyyyMMdd_HHmmss}"
                    + (isSeedJson ? ".rbfxseed.json" : ".rbfxchar.json");
            }
            jsonPath = Path.Combine(workDir, sourceFileName);
            using (OpSpans.Measure("体の変換：シードを写す"))
            {
                File.Copy(sourceJsonPath, jsonPath, overwrite: true);
            }
            using (OpSpans.Measure("体の変換：rigdef を隣へ"))
            {
                EnsureRigDefinitionBeside(sourceJsonPath, workDir);
            }
        }
        catch (Exception ex)
        {
            error = "JSONコピー不可: " + ex.Message;
            return false;
        }

        // Height is applied only to seed files with a positive target; character files are copied
        // and converted unchanged.
        if (isSeedJson && targetHeightCm.HasValue && targetHeightCm.Value > 0f)
        {
            var natural = TryGetNativeHeightCm(jsonPath);
            // The negated comparison also catches NaN, and a target within 0.05 of the native
            // height is skipped: native 165 with target 165.03 writes nothing, while target 170
            // writes 170 and both follow flags.
            if (!natural.HasValue || !(natural.Value > 0f)
                || Math.Abs(natural.Value - targetHeightCm.Value) > 0.05f)
            {
                // The bool result is not checked, so a failed write still lets the conversion go
                // ahead on the unedited copy.
                TryWriteTargetHeightCm(
                    jsonPath, targetHeightCm.Value, headFollowsTorso, armsFollowTorso);
            }
        }

        if (isSeedJson)
        {
            try
            {
                using (OpSpans.Measure("体の変換：肘の補正の形"))
                {
                    // A failure in the elbow sidecar step is recorded in LastElbowNote and does
                    // not stop the conversion.
                    LastElbowNote = ElbowCorrective.WriteSidecar(jsonPath);
                }
            }
            catch (Exception ex)
            {
                LastElbowNote = "肘の補正の形を作れない: " + ex.Message;
            }
        }

        // ChangeExtension replaces only the last extension, so "x.rbfxseed.json" becomes
        // "x.rbfxseed.mdl", the form DeleteOlderConversions strips to find its stem.
        localMdlPath = Path.ChangeExtension(jsonPath, ".mdl") ?? "";
        if (string.IsNullOrWhiteSpace(localMdlPath))
        {
            error = "ローカル .mdl 出力パス作成不可";
            return false;
        }

        RbfxApiResult r;
        using (OpSpans.Measure("体の変換：ネイティブ"))
        {
            r = isSeedJson
            ? RbfxBridge.ConvertRbfxSeedToMdl(jsonPath, localMdlPath)
            : RbfxBridge.ConvertRbfxCharToMdl(jsonPath, localMdlPath);
        }

        if (r != RbfxApiResult.Ok)
        {
            error = $"変換失敗 rc={r}, err={RbfxBridge.GetLastError()}";
            return false;
        }
        // A result of Ok alone is not trusted; the .mdl must also exist on disk before mdlPath is
        // set.
        if (!File.Exists(localMdlPath))
        {
            error = "変換後 .mdl を確認できません";
            return false;
        }

        mdlPath = localMdlPath;
        return true;
    }

    /// <summary>
    /// keepMdlPath と同じフォルダで marker を含み、形式
    /// 「_&lt;15桁以上の数字&gt;.拡張子」に合致する古い変換物を削除する。
    /// keepMdlPath と同じ幹名のものは残す。削除した数を返す。
    /// </summary>
    public static int DeleteOlderConversions(string keepMdlPath, string marker)
    {
        var folder = Path.GetDirectoryName(keepMdlPath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder) || string.IsNullOrEmpty(marker))
        {
            return 0;
        }
        var keepName = Path.GetFileName(keepMdlPath);
        // For "a_100000000000001.rbfxseed.mdl" the stem is "a_100000000000001", so its own
        // .rbfxseed.json and .body_morphs.json companions are kept as well.
        var stem = keepName.EndsWith(".rbfxseed.mdl", StringComparison.OrdinalIgnoreCase)
            ? keepName[..^".rbfxseed.mdl".Length]
            : Path.GetFileNameWithoutExtension(keepName);
        // Matches names ending in an underscore, at least 15 digits and then .rbfxseed.json,
        // .rbfxseed.mdl or .body_morphs.json, in any letter case.
        var pattern = new System.Text.RegularExpressions.Regex(
            @"_\d{15,}\.(rbfxseed\.(json|mdl)|body_morphs\.json)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        int deleted = 0;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(file);
            // A file is deleted only if it contains the marker, matches the pattern and does not
            // start with the kept stem plus a dot; with marker "a",
            // "a_100000000000000.rbfxseed.json" is removed.
            if (!name.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (!pattern.IsMatch(name)) continue;
            if (name.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch { }
        }
        return deleted;
    }

    /// <summary>同梱の体パターン一覧。</summary>
    public static readonly IReadOnlyList<BodyPattern> Patterns = new BodyPattern[]
    {
        new("h165_muscular", "Bodybuilder_Woman_Lores", JsonPathFor("h165_muscular")),
        new("h184_skinny", "Skinny_Man_Lores", JsonPathFor("h184_skinny")),
        new("h165_skinny", "Skinny_Woman_Lores", JsonPathFor("h165_skinny")),
        new("h184_slender", "Slender_Man_Lores", JsonPathFor("h184_slender")),
        new("h165_slender", "Slender_Woman_Lores", JsonPathFor("h165_slender"))
    };

    /// <summary>直近の変換での肘補正の記録。</summary>
    public static string LastElbowNote { get; internal set; } = "";
}
