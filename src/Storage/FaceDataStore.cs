/*
 * Keeps each face as a folder holding a manifest JSON, a base texture and a source subfolder, and
 * every method reads or rewrites files in that folder instead of keeping state in memory.
 * Registration copies a capture into a new folder named by a fresh GUID and writes the manifest.
 * Listing then rebuilds FaceData records from the manifests found locally and in active packs. The
 * albedo is built from the base texture when asked for, and it is reused while a stored text key
 * of its settings still matches. Shape tweaks live under the manifest's shape node and are saved
 * by reading the whole manifest, changing one key and writing it all back. Expressions are
 * separate JSON files in an expressions subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Presentation;
using Microsoft.Maui.Devices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Storage;

/// <summary>保存した顔。web-capture が正面スキャンの直後に焼いた素体を App 固有領域に置き、加工の各工程はここを起点にファイルを書き出す。</summary>
public static class FaceDataStore
{
    /// <summary>
    /// Written into every new manifest as schemaVersion; nothing here reads it back.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string ManifestFileName = "face.json";
    public const string BaseTextureFileName = "face_base.png";
    public const string AlbedoTextureFileName = "face_albedo.png";
    /// <summary>
    /// Holds the settings key of the last albedo build, compared against MarkerFor on the next
    /// request.
    /// </summary>
    public const string AlbedoMarkerFileName = "face_albedo.txt";
    public const string SourceDirectoryName = "source";
    /// <summary>顔 manifest の shape 節に前後方向倍率が無いときの既定値。</summary>
    public const float DefaultDepthScale = 0.9f;
    public const string ExpressionsDirectoryName = "expressions";

    /// <summary>正面アルベド (陰影抜き素体) を用意する。同じ調整で作ったものがあればそれを使い、無ければ作る。</summary>
    public static async Task<(string path, string summary)> EnsureAlbedoAsync(FaceData face, FaceRegionTable table, FaceDelighter.Options? options = null, CancellationToken ct = default)
    {
        // An explicit options argument bypasses both the environment variable and the manifest
        // value.
        var settings = options ?? DefaultDelighterOptions(face);
        var markerPath = Path.Combine(face.DirectoryPath, AlbedoMarkerFileName);
        // KeepShading enters the key with two decimals, so 0.257 and 0.26 produce the same key and
        // share one cached albedo; a value of 0 adds nothing to the key.
        var marker = MarkerFor(settings);
        // Reuse needs the albedo PNG, the key file and an exact ordinal match of the stored key
        // after trimming; any changed setting, such as sigma, falls through to a rebuild.
        if (face.HasAlbedo && File.Exists(markerPath) && string.Equals(File.ReadAllText(markerPath).Trim(), marker, StringComparison.Ordinal))
        {
            return (face.AlbedoTexturePath, "作り置き");
        }
        using var source = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(face.BaseTexturePath, ct);
        var result = FaceDelighter.Delight(source, table, settings);
        using (result.Texture)
        using (result.Decision)
        {
            await result.Texture.SaveAsPngAsync(face.AlbedoTexturePath, ct);
            // The decision image is written beside the albedo under a fixed name and plays no part
            // in the reuse test.
            await result.Decision.SaveAsPngAsync(Path.Combine(face.DirectoryPath, "face_albedo_decision.png"), ct);
        }
        // The key is written last, so a run cancelled while saving leaves the old key or none, and
        // the next call rebuilds.
        await File.WriteAllTextAsync(markerPath, marker, ct);
        return (face.AlbedoTexturePath, result.Report.Summary);
    }

    /// <summary>作り置きの鍵。調整の値も含めるので、値を変えれば作り直す ( 同じ値なら作り直さない )。</summary>
    private static string MarkerFor(FaceDelighter.Options o) =>
        $"v{FaceDelighter.Version} sigma={o.SigmaPixels} gain={o.GainMin}..{o.GainMax} " +
        $"fill={o.FillNonSkin} feather={o.FillFeatherPixels} dark={o.HairDarkRatio} chroma={o.HairChromaDistance}"
        + (o.KeepShading > 0f ? $" keep={o.KeepShading:0.00}" : ""); // 既定値のときは出さない

    /// <summary>処理に渡す調整。環境変数 ( ATOI_ALBEDO_KEEP ) があればそれで陰影の残し量を上書きする。それが無ければ顔 manifest の shape.keepShading。</summary>
    private static FaceDelighter.Options DefaultDelighterOptions(FaceData face)
    {
        // Only a positive value parsed with invariant culture counts; a missing variable, "0", a
        // negative number or unparseable text falls back to the manifest.
        var env = Environment.GetEnvironmentVariable("ATOI_ALBEDO_KEEP");
        if (float.TryParse(env, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var envKeep) && envKeep > 0f)
        {
            return new FaceDelighter.Options(KeepShading: envKeep); // 他は既定値のまま
        }
        var keep = LoadKeepShading(face);
        // A manifest value of 0 gives default options, whose key carries no keep part.
        return keep > 0f ? new FaceDelighter.Options(KeepShading: keep) : new FaceDelighter.Options();
    }

    /// <summary>面に残した陰影の量 ( face.json の shape.keepShading )。無いときは 0 ( 平らなアルベド ) 。</summary>
    public static float LoadKeepShading(FaceData face)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(face.DirectoryPath, ManifestFileName)));
            var keep = root?["shape"]?["keepShading"]?.GetValue<float>();
            // A missing value gives 0 and others are clamped, so 1.4 reads as 1 and -0.2 as 0; a
            // missing or unreadable manifest also gives 0.
            return Math.Clamp(keep ?? 0f, 0f, 1f);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>web-capture が出した撮影フォルダから、顔を新規登録する。撮影フォルダ (一時置き場) には触れない。</summary>
    public static async Task<FaceData> CreateFromCaptureAsync(string captureDirectory, string displayName, CancellationToken ct = default)
    {
        var bakedPath = Path.Combine(captureDirectory, "face_texture_front.png");
        var photoPath = Path.Combine(captureDirectory, "Front.png");
        // Both the baked texture and the front photo are required; the other source files are
        // copied only when present.
        if (!File.Exists(bakedPath) || !File.Exists(photoPath))
        {
            throw new FileNotFoundException("焼いたテクスチャーか写真が無い: " + captureDirectory);
        }
        // Each face gets a new 32-hex-digit GUID folder, so the copies below never meet an
        // existing target.
        var faceId = Guid.NewGuid().ToString("N");
        var faceDir = Path.Combine(AppStoragePaths.Faces, faceId);
        var sourceDir = Path.Combine(faceDir, SourceDirectoryName);
        Directory.CreateDirectory(sourceDir);
        File.Copy(bakedPath, Path.Combine(faceDir, BaseTextureFileName));
        // 元の写真と判定の根拠、焼いたときの記録も残す。
        foreach (var (from, to) in new[] { ("Front.png", "front.png"), ("Front.json", "front.json"), ("front_frontalized.json", "front_frontalized.json"), ("face_texture_front.json", "bake.json") })
        {
            var src = Path.Combine(captureDirectory, from);
            if (File.Exists(src))
            {
                File.Copy(src, Path.Combine(sourceDir, to));
            }
        }
        string photoSha256;
        await using (var stream = File.OpenRead(photoPath))
        {
            // The hash covers the photo bytes in the capture folder, written as 64 lowercase hex
            // characters.
            photoSha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
        }
        // Registration time in UTC, stored in round-trip "O" form, which List parses back with
        // RoundtripKind.
        var capturedAt = DateTime.UtcNow;
        var metadata = new JsonObject
        {
            ["schemaVersion"] = SchemaVersion,
            ["faceId"] = faceId,
            ["displayName"] = displayName,
            ["capturedAt"] = capturedAt.ToString("O"),
            ["createdOn"] = DeviceInfo.Current.Platform.ToString(),
            ["sourcePhotoSha256"] = photoSha256,
            ["baker"] = "FrontTextureBaker v1",
            ["discardCos"] = 0.35,
        };
        await File.WriteAllTextAsync(Path.Combine(faceDir, ManifestFileName), metadata.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
        return new FaceData(faceId, displayName, capturedAt, faceDir);
    }

    /// <summary>面に合わせる前後方向の倍率。face.json の shape.depthScale から読む。無いとき・範囲外のときは 0.9 。</summary>
    public static float LoadDepthScale(FaceData face)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(face.DirectoryPath, ManifestFileName)));
            var v = root?["shape"]?["depthScale"]?.GetValue<float>();
            // Accepts values above 0 up to 2; for example 2.5, 0 or a missing key all give 0.9.
            return v is > 0f and <= 2f ? v.Value : DefaultDepthScale;
        }
        catch
        {
            return DefaultDepthScale;
        }
    }

    /// <summary>face.json の shape.adjust ( 人ごとの微調整 ) 。無いとき・壊れていたときは null 。</summary>
    public static FaceShapeReplacer.DepthAdjust? LoadDepthAdjust(FaceData face)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(face.DirectoryPath, ManifestFileName)));
            return FaceShapeReplacer.DepthAdjust.FromJson(root?["shape"]?["adjust"]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>微調整を保存する。空なら節ごと外す。前後方向の倍率は別の値 ( depthScale ) なのでここでは触らない。</summary>
    public static void SaveDepthAdjust(FaceData face, FaceShapeReplacer.DepthAdjust? adjust)
    {
        var manifestPath = Path.Combine(face.DirectoryPath, ManifestFileName);
        // The whole manifest is read and rewritten so other keys survive; a missing manifest file
        // throws here rather than being created.
        var root = JsonNode.Parse(File.ReadAllText(manifestPath))?.AsObject() ?? new JsonObject();
        // A shape entry that is absent or is not an object is replaced by an empty object.
        var shape = root["shape"] as JsonObject ?? (JsonObject)(root["shape"] = new JsonObject());
        if (adjust is null || adjust.IsEmpty)
        {
            shape.Remove("adjust");
        }
        else
        {
            shape["adjust"] = new JsonObject
            {
                ["noseTipMm"] = adjust.NoseTipMm, ["noseBridgeMm"] = adjust.NoseBridgeMm, ["noseSideMm"] = adjust.NoseSideMm,
                ["foreheadMm"] = adjust.ForeheadMm, ["browMm"] = adjust.BrowMm, ["cheekMm"] = adjust.CheekMm, ["lipsMm"] = adjust.LipsMm, ["chinMm"] = adjust.ChinMm, ["cheekHollowMm"] = adjust.CheekHollowMm,
            };
            // featureOverride is attached to the adjust object only when present.
            if (adjust.FeatureOverride is { } fo) { ((JsonObject)shape["adjust"]!)["featureOverride"] = fo; }
        }
        File.WriteAllText(manifestPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Rounds to three decimals, so 0.87654 is stored as 0.877; there is no range check here, and a
    /// value outside (0, 2] is saved but LoadDepthScale reads it back as 0.9.
    /// </summary>
    public static void SaveDepthScale(FaceData face, float depthScale)
    {
        var manifestPath = Path.Combine(face.DirectoryPath, ManifestFileName);
        var root = JsonNode.Parse(File.ReadAllText(manifestPath))?.AsObject() ?? new JsonObject();
        var shape = root["shape"] as JsonObject ?? (JsonObject)(root["shape"] = new JsonObject());
        shape["depthScale"] = Math.Round(depthScale, 3);
        File.WriteAllText(manifestPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>表情を正面スキャンから登録して顔に紐づける。中立と表情の頂点の並びを残す。</summary>
    public static string SaveExpression(FaceData face, string name, string neutralJsonPath, string expressionJsonPath)
    {
        static JsonArray Points(Vector3[] p)
        {
            var a = new JsonArray();
            // Each point becomes three numbers in a row, so n landmarks give an array of 3n
            // values.
            foreach (var v in p) { a.Add(v.X); a.Add(v.Y); a.Add(v.Z); } // 値は頂点の並びで持つ
            return a;
        }
        var neutral = FaceShapeReplacer.LoadLandmarks(neutralJsonPath);
        var expression = FaceShapeReplacer.LoadLandmarks(expressionJsonPath);
        var dir = Path.Combine(face.DirectoryPath, ExpressionsDirectoryName);
        Directory.CreateDirectory(dir);
        // Entries with the same name (exact ordinal match) are deleted before the new file is
        // written.
        foreach (var old in LoadExpressions(face).Where(x => x.Name == name)) { File.Delete(old.Path); } // 同じ名前は上書き
        var j = new JsonObject
        {
            ["name"] = name, ["registeredAt"] = DateTime.UtcNow.ToString("O"),
            ["neutralSource"] = Path.GetFileName(neutralJsonPath), ["expressionSource"] = Path.GetFileName(expressionJsonPath), // どの撮影を差分にしたか
            ["neutral"] = Points(neutral), ["expression"] = Points(expression),
        };
        // The 14-digit UTC timestamp, underscore and 32 GUID digits are cut to 23 characters,
        // keeping the timestamp, the underscore and 8 GUID digits, so file names sort by
        // registration second.
        var file = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}".Substring(0, 23) + ".json");
        File.WriteAllText(file, j.ToJsonString());
        return file;
    }

    /// <summary>顔についている表情。壊れたファイルは読み飛ばす。</summary>
    public static List<Expression> LoadExpressions(FaceData face)
    {
        static Vector3[] Points(JsonArray a)
        {
            var v = a.Select(n => n!.GetValue<float>()).ToArray();
            // Values are grouped in threes and any remainder is dropped, so 7 numbers give 2
            // points.
            return Enumerable.Range(0, v.Length / 3).Select(i => new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2])).ToArray();
        }
        var list = new List<Expression>();
        var dir = Path.Combine(face.DirectoryPath, ExpressionsDirectoryName);
        if (!Directory.Exists(dir)) { return list; }
        // Ordinal name order follows registration time because of the timestamp prefix.
        foreach (var file in Directory.EnumerateFiles(dir, "*.json").Order(StringComparer.Ordinal))
        {
            try
            {
                var j = JsonNode.Parse(File.ReadAllText(file))!;
                // A missing name or point array throws, and that file is skipped.
                list.Add(new Expression(j["name"]!.GetValue<string>(), Points(j["neutral"]!.AsArray()), Points(j["expression"]!.AsArray()), file));
            }
            catch { /* 表情 1 つが壊れていても、ほかの一覧は出す */ }
        }
        return list;
    }

    /// <summary>
    /// Removes only the file at Path; lists loaded earlier still hold the record.
    /// </summary>
    public static void DeleteExpression(Expression expression) => File.Delete(expression.Path);

    /// <summary>いちばん新しく取った顔。素体のサンプルは予備なので、ほかに無いときだけ選ぶ。</summary>
    public static FaceData? Latest(IEnumerable<FaceData> faces)
    {
        var all = faces.OrderByDescending(f => f.CapturedAt).ToList();
        // When every face is a sample, the newest sample is returned; an empty input gives null.
        return all.FirstOrDefault(f => !StarterAssets.SampleMaleFaces.Contains(f.FaceId)) ?? all.FirstOrDefault();
    }

    public static List<FaceData> List()
    {
        var list = new List<FaceData>();
        // Local folders are enumerated before pack items, so a pack face that shares a faceId with
        // a local one is dropped below.
        var roots = (Directory.Exists(AppStoragePaths.Faces) ? Directory.EnumerateDirectories(AppStoragePaths.Faces) : Enumerable.Empty<string>())
            .Concat(PresPack.ActivePrivateItems("faces")); // 有効なパックに入っている顔
        foreach (var directory in roots)
        {
            var manifestPath = Path.Combine(directory, ManifestFileName);
            if (!File.Exists(manifestPath) || !File.Exists(Path.Combine(directory, BaseTextureFileName)))
            {
                continue; // manifest か素体テクスチャーが無ければ載せない
            }
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(manifestPath));
                // faceId falls back to the folder name, and displayName falls back to faceId.
                var faceId = root?["faceId"]?.GetValue<string>() ?? Path.GetFileName(directory);
                var displayName = root?["displayName"]?.GetValue<string>() ?? faceId;
                var capturedAtText = root?["capturedAt"]?.GetValue<string>();
                // Without capturedAt, the manifest's last write time in UTC is used as the capture
                // time.
                var capturedAt = capturedAtText is not null ? DateTime.Parse(capturedAtText, null, System.Globalization.DateTimeStyles.RoundtripKind) : File.GetLastWriteTimeUtc(manifestPath);
                var dup = list.FirstOrDefault(f => f.FaceId == faceId);
                if (dup is not null)
                {
                    continue; // パックの顔が、先に読んだ本人の顔 ( 同じ faceId ) に重なるときは本人の方を残す
                }
                list.Add(new FaceData(faceId, displayName, capturedAt, directory));
            }
            catch { /* 途中で書きかけだった 1 件は次の表示で拾う */ }
        }
        return list.OrderByDescending(f => f.CapturedAt).ToList();
    }

    public sealed record FaceData(string FaceId, string DisplayName, DateTime CapturedAt, string DirectoryPath)
    {
        public string BaseTexturePath => Path.Combine(DirectoryPath, BaseTextureFileName);
        public string AlbedoTexturePath => Path.Combine(DirectoryPath, AlbedoTextureFileName);
        /// <summary>
        /// Checks the disk on every access, so it reflects an albedo written after the record was
        /// created.
        /// </summary>
        public bool HasAlbedo => File.Exists(AlbedoTexturePath);
    }

    /// <summary>表情 1 つ。中立と表情の 3D 顔ランドマーク。</summary>
    public sealed record Expression(string Name, Vector3[] Neutral, Vector3[] Face, string Path);
}
