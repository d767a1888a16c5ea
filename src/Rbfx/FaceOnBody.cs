/*
 * Builds a body model's seed data from a captured face and gives the face and body geometries
 * their materials through the rbfx bridge. WriteSeedAsync gathers every input first: the colour
 * image, the shape input (landmarks plus a depth target), the expressions, the mouth interior and
 * a head-width scale. It then hands them to BodySkinColorizer on a worker thread. Package files
 * (depth table, standard expressions, mouth interior and teeth) are read once into static fields
 * that later calls share. Call order matters: the mouth interior must be loaded before
 * PrepareFaceMaterial, or no mouth is stamped, and the depth table must be loaded before
 * LoadShapeInput, or the table fallback is skipped.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Rbfx;

/// <summary>
/// 取り込んだ顔を、本文 PMX の体に載せる。
///
/// シード（顔の形・表情・口の中・頭幅・色）を書き出す処理と、
/// 顔のジオメトリ・体のジオメトリへマテリアルを当てる処理を持つ。
/// 顔は絵（口の中を押した物）で、体は頂点色で描く。
/// </summary>
public static class FaceOnBody
{
    /// <summary>
    /// Standard expression set, parsed on the first ExpressionsForAsync call for a face that has
    /// none of its own. The same list is then returned to every later caller.
    /// </summary>
    static List<(string Name, Vector3[] Neutral, Vector3[] Face, NorroRia.Morph.FaceMorphBuilder.ExpressionExtras? Extras)>? s_standardExpressions;
    /// <summary>
    /// Set together with s_mouthImage by EnsureMouthInteriorAsync. WithMouthInterior reads only the
    /// image.
    /// </summary>
    static MouthInterior? s_mouthInterior;
    static Image<Rgba32>? s_mouthImage;   // 口の中の絵は 1 度読むだけ

    /// <summary>
    /// 元の正面化した顔のランドマーク（<c>source/front_frontalized.json</c>）から、本文 PMX へ
    /// 載せる顔の形の入力を作る。
    ///
    /// 深さの目標は顔データの <c>source/tripo_depth.json</c> から作り、無ければ
    /// face_depth_table.json の表（<see cref="EnsureDepthTableAsync"/> で読んだ物）から作る。
    ///
    /// 顔の形のデータが無ければ null。理由を 1 行返す。
    /// </summary>
    /// <param name="options">このメソッドの Target を上書いて返す。</param>
    public static (
        (Vector3[] Original, FaceShapeReplacer.Options Options)? Input,
        string Reason) LoadShapeInput(
        NorroRia.Storage.FaceDataStore.FaceData face,
        FaceShapeReplacer.Options options,
        FaceShapeReplacer.DepthAdjust? adjustOverride = null)
    {
        // Without frontalized landmarks there is nothing to reshape, so the face keeps the body's
        // fixed shape.
        var sourcePath = Path.Combine(face.DirectoryPath, "source", "front_frontalized.json");
        if (!File.Exists(sourcePath))
            return (null, "顔の形: 固定のまま（この顔データに source/front_frontalized.json が無い）");
        try
        {
            var original = FaceShapeReplacer.LoadLandmarks(sourcePath);

            // 深さの調整：渡された物があればそちら。無ければ顔データに保存した物。
            var savedAdjust = adjustOverride ?? NorroRia.Storage.FaceDataStore.LoadDepthAdjust(face);
            // An adjust that reports IsEmpty is treated like no adjust at all, so the depth target
            // is built with null.
            if (savedAdjust is { IsEmpty: true })
                savedAdjust = null;

            // The per-face depth file is tried first; when TryLoad returns null, the
            // null-conditional skips WithAdjust. The table is used only when that file is absent
            // and EnsureDepthTableAsync has already filled s_depthTable.
            var target = FaceShapeReplacer.DepthTarget
                .TryLoad(Path.Combine(face.DirectoryPath, "source", "tripo_depth.json"))
                ?.WithAdjust(original, savedAdjust);
            if (target is null && s_depthTable is not null)
                target = FaceShapeReplacer.DepthTarget.FromTable(original, s_depthTable, savedAdjust);
            // Only the exact value "0" turns the oval off. It is applied before the note is built,
            // so the note then ends with the fixed-outline marker.
            if (Environment.GetEnvironmentVariable("ATOI_CONTOUR") == "0")
                options = options with { MoveOval = false };
            var shapeOptions = target is null ? options : options with { Target = target };
            // With no depth target the note is empty, yet the input is still returned below: the
            // original landmarks with the caller's options, minus Target.
            var note = target is null
                ? ""
                : $"顔の形: {target.Source}（{target.ActiveCount} 点）{(options.MoveOval ? "" : "・外周固定")}";
            return (((original, shapeOptions)), note);
        }
        catch (Exception ex)
        {
            // Any failure while reading landmarks or depth data gives a null input plus the
            // message, so callers fall back to the fixed shape.
            return (null, "顔の形: 固定のまま（ランドマークを読めない: " + ex.Message + "）");
        }
    }

    /// <summary>入力を作ってシードを書く。</summary>
    /// <param name="colorSource">色の元の画素。null なら顔データのアルベド（無ければ基本のテクスチャ）を読む。
    /// 渡された絵は呼び出し側が持ち、ここでは破棄しない。</param>
    public static async Task<BodySkinColorizer.Result> WriteSeedAsync(
        string sourceSeedPath,
        NorroRia.Storage.FaceDataStore.FaceData face,
        string outputSeedPath,
        bool useShape,
        FaceShapeReplacer.Options shapeOptions,
        CancellationToken ct = default,
        Image<Rgba32>? colorSource = null)
    {
        // The albedo is preferred; the base texture is used only when the face data has no albedo.
        var imagePath = face.HasAlbedo
            ? face.AlbedoTexturePath
            : face.BaseTexturePath;

        // 色の元が渡されていないときだけ読む。
        using var loaded = colorSource is null ? await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(imagePath, ct) : null;
        // loaded is non-null exactly when colorSource is null. Because the method awaits the
        // colorizer before returning, the loaded image stays alive until colouring ends and is
        // disposed afterwards.
        var texture = colorSource ?? loaded!;
        // Measure may return null, hence the ?. below. The span is closed before the colorizer
        // starts, so it times only the input gathering.
        var inputSpan = NorroRia.Utilities.OpSpans.Measure("シードの入力（顔の形・表情・口の中・頭幅）");
        // 顔の形の表を先に読んでおく（LoadShapeInput が使う）。
        if (useShape)
            await EnsureDepthTableAsync();
        // The reason text from LoadShapeInput is dropped here; a null Input means the seed keeps
        // the body's own face shape.
        var shape = !useShape ? null : LoadShapeInput(face, shapeOptions).Input;
        // 表情と口の中の絵もここで読んで渡す。
        var (expressions, _) = await ExpressionsForAsync(face);
        // This also loads the teeth and caches the mouth image, which face-material stamping needs
        // later.
        var mouth = await EnsureMouthInteriorAsync();
        // 頭の横幅からの倍率。
        var headWidthScale = WigAttacher.HeadWidthScale(
            BodyMeshLoader.TryMeasureHeadWidthCm(sourceSeedPath, "Head"));
        inputSpan?.Dispose();
        // The colorizer runs on the thread pool, and the same token cancels both the Task.Run and
        // the work inside it.
        return await Task.Run(() =>
            BodySkinColorizer.WriteColoredSeedAsync(
                sourceSeedPath,
                texture,
                outputSeedPath,
                new BodySkinColorizer.Options(12f, 6, 0.001f, false, 4f, 12),
                ct,
                null, shape, expressions, mouth, headWidthScale), ct);
    }

    /// <summary>歯の絵とファイルの場所（null なら歯を付けられない）。</summary>
    public static (NorroRia.Morph.MouthParts.Picture Picture, string Path)? MouthTeeth { get; private set; }

    /// <summary>歯の絵をアプリパッケージから出して読む（1 回だけ）。</summary>
    public static async Task EnsureMouthTeethAsync()
    {
        // The value is set only on success, so after a failure every call tries the package again.
        if (MouthTeeth != null)
            return;
        try
        {
            await using var jsonStream = await FileSystem.OpenAppPackageFileAsync("mouth_teeth.json");
            using var reader = new StreamReader(jsonStream);
            var picture = NorroRia.Morph.MouthParts.Picture.Parse(await reader.ReadToEndAsync());
            // PNG をキャッシュに書き出し、パスで渡す
            var path = Path.Combine(FileSystem.CacheDirectory, "mouth_teeth", "mouth_teeth.png");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var pngStream = await FileSystem.OpenAppPackageFileAsync("mouth_teeth.png"))
            await using (var file = File.Create(path))
                await pngStream.CopyToAsync(file);
            // Set only after both the JSON and the PNG have been read, so a non-null value always
            // has a file behind it.
            MouthTeeth = (picture, path);
        }
        catch (Exception ex)
        {
            // A failure only logs, so faces are built without teeth.
            Console.WriteLine("[FaceOnBody] 歯の絵を読めない（歯を付けない）: " + ex.Message);
        }
    }

    /// <summary>
    /// 口の中の絵の情報（<c>mouth_interior.json</c>）と絵（<c>mouth_interior.png</c>）を
    /// アプリパッケージから読む。読むのは 1 度だけで、あとは持っている物を返す。
    /// </summary>
    public static async Task<MouthInterior> EnsureMouthInteriorAsync()
    {
        // The teeth load first; their failure is swallowed and does not stop the interior load.
        await EnsureMouthTeethAsync();
        // Both parts must be cached to skip loading; if either is null, both are read again.
        // Unlike the teeth, a missing interior file throws to the caller.
        if (s_mouthInterior != null && s_mouthImage != null) return s_mouthInterior;
        await using (var jsonStream = await FileSystem.OpenAppPackageFileAsync("mouth_interior.json"))
        using (var reader = new StreamReader(jsonStream))
            s_mouthInterior = MouthInterior.Parse(await reader.ReadToEndAsync());
        await using var pngStream = await FileSystem.OpenAppPackageFileAsync("mouth_interior.png");
        s_mouthImage = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(pngStream);
        return s_mouthInterior;
    }

    /// <summary>
    /// 口の中の絵を、顔の絵に押す。押した絵は元の名前に <c>_mouth</c> を付けた PNG に書く。
    /// </summary>
    /// <returns>押した絵のパス。押せなかったら元の絵のパス。</returns>
    static string WithMouthInterior(string texturePath)
    {
        // Returns the path unchanged when EnsureMouthInteriorAsync has not completed, so the face
        // is drawn without a mouth interior.
        if (s_mouthImage == null) return texturePath;
        var start = Stopwatch.GetTimestamp();
        try
        {
            var loadSpan = NorroRia.Utilities.OpSpans.Measure("顔の絵を読む（ImageSharp）");
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(texturePath);
            loadSpan?.Dispose();
            var padNote = "";
            // 顔の絵の縁の余白を埋めてから口の中を押す。
            if (Environment.GetEnvironmentVariable("ATOI_FACE_EDGE_PAD") != "0")
            {
                var padStart = Stopwatch.GetTimestamp();
                int padded;
                using (var padSpan = NorroRia.Utilities.OpSpans.Measure("顔の絵の縁の余白"))
                    padded = FaceTextureEdgePad.Pad(image);
                // Elapsed ticks are turned into whole milliseconds; for example, 2,500,000 ticks
                // at a frequency of 10,000,000 gives 250.
                var padMs = (Stopwatch.GetTimestamp() - padStart) * 1000 / Stopwatch.Frequency;
                padNote = $"・縁の余白を埋めた {padded} 画素 {padMs}ms";
            }
            using (var stampSpan = NorroRia.Utilities.OpSpans.Measure("口の中の絵を押す"))
                MouthInterior.StampInto(image, s_mouthImage);
            // ChangeExtension with null strips the extension, so "face/albedo.png" becomes
            // "face/albedo_mouth.png". Each call overwrites that file.
            var stampedPath = Path.ChangeExtension(texturePath, null) + "_mouth.png";
            // PNG は書き込みの速さを優先して弱い圧縮で書く
            using (var writeSpan = NorroRia.Utilities.OpSpans.Measure("口の中の絵を書く（PNG）"))
                image.Save(stampedPath, new PngEncoder { CompressionLevel = PngCompressionLevel.BestSpeed });
            Console.WriteLine($"[FaceOnBody] 口の中の絵を書き込んだ {(Stopwatch.GetTimestamp() - start) * 1000 / Stopwatch.Frequency}ms " +
                              $"{Path.GetFileName(stampedPath)}{padNote}");
            return stampedPath;
        }
        catch (Exception)
        {
            // Any read, stamp or write failure falls back to the original texture, so the face is
            // still drawn, only without the mouth.
            return texturePath;
        }
    }

    /// <summary>
    /// この顔データの表情（追加で登録した物）を、顔の形の入力に渡す形にして返す。
    /// 登録が無い顔データは、出荷物の標準セット（<c>standard_expressions.json</c>）で代える。
    /// </summary>
    public static async Task<(List<(string Name, Vector3[] Neutral, Vector3[] Face, NorroRia.Morph.FaceMorphBuilder.ExpressionExtras? Extras)> Expressions, string Note)>
        ExpressionsForAsync(NorroRia.Storage.FaceDataStore.FaceData face)
    {
        // The face's own expressions are passed with null Extras.
        var own = NorroRia.Storage.FaceDataStore.LoadExpressions(face);
        if (own.Count > 0)
            return (own.Select(x => (x.Name, x.Neutral, x.Face, (NorroRia.Morph.FaceMorphBuilder.ExpressionExtras?)null)).ToList(),
                    "顔データに登録した表情");

        // No try here, so a missing or unreadable standard set throws to the caller.
        if (s_standardExpressions == null)
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("standard_expressions.json");
            using var reader = new StreamReader(stream);
            s_standardExpressions = NorroRia.Morph.StandardExpressions.Parse(await reader.ReadToEndAsync());
        }
        return (s_standardExpressions, "標準の表情");
    }

    /// <summary>顔の形の表。</summary>
    static FaceShapeReplacer.DepthTable? s_depthTable;

    /// <summary>顔の形の表をアプリパッケージから出して読む（1 回だけ）。</summary>
    public static async Task<FaceShapeReplacer.DepthTable?> EnsureDepthTableAsync()
    {
        // A failed read leaves the field null, so later calls try the package again.
        if (s_depthTable != null)
            return s_depthTable;
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("face_depth_table.json");
            using var reader = new StreamReader(stream);
            s_depthTable = FaceShapeReplacer.DepthTable.Parse(await reader.ReadToEndAsync());
        }
        catch (Exception)
        {
            // 表が無ければ表は使わない。
        }
        return s_depthTable;
    }

    /// <summary>
    /// 本文 PMX のモデルの中で顔のジオメトリ（頂点数が顔のトポロジーの三角形インデックス数と一致する物）を探す。
    /// 見つからなければ -1。
    /// </summary>
    public static int FindFaceGeometry(ulong animatedModel)
    {
        // -1 covers an invalid handle and a failed count, as well as no match.
        if (!RbfxSceneUtilities.IsHandleValid(animatedModel))
            return -1;

        var rc = RbfxBridge.AnimatedModelGetGeometryCount(animatedModel, out var geometryCount);
        if (rc != RbfxApiResult.Ok)
            return -1;

        // The first geometry whose vertex count equals TriangleIndices.Length wins. Geometries
        // whose data or info cannot be read are skipped.
        for (uint i = 0; i < geometryCount; i++)
        {
            rc = RbfxBridge.AnimatedModelGetGeometryDataHandle(animatedModel, i, out var data);
            if (rc != RbfxApiResult.Ok)
                continue;
            try
            {
                if (RbfxBridge.GeometryDataGetInfo(data, out var info) != RbfxApiResult.Ok)
                    continue;
                if (info.VertexCount == (ulong)FaceMeshTopology.TriangleIndices.Length)
                    return (int)i;
            }
            finally
            {
                // The data handle is released on every path, including the early return on a
                // match.
                RbfxBridge.GeometryDataRelease(data);
            }
        }

        return -1;
    }

    /// <summary>
    /// 顔のジオメトリに、取り込んだ顔の絵を貼る（マテリアルを作って当てる）。
    /// </summary>
    public static bool ApplyFaceTexture(
        ulong animatedModel,
        int faceGeometryIndex,
        string texturePath,
        bool unlit,
        out string error)
        => ApplyFaceMaterial(animatedModel, faceGeometryIndex, PrepareFaceMaterial(texturePath, unlit), out error);

    /// <summary>顔のマテリアル XML を書いてパスを返す（DiffUnlit・Diff・DiffSpec）。</summary>
    public static string PrepareFaceMaterial(string texturePath, bool unlit)
    {
        // The ATOI_SKIN_UNLIT test forces unlit. Unlit drawing skips the gloss sidecar entirely.
        unlit |= SkinUnlitTest;
        var specular = unlit ? null : NorroRia.Storage.GlossSidecar.TryRead(texturePath);
        // The gloss is looked up on the original path first, because from here on the path may
        // point to the stamped "_mouth" copy.
        texturePath = WithMouthInterior(texturePath);
        // Any non-empty value replaces the face image with a 16×16 flat colour. For example,
        // "255,0,0" writes "…_mouth_flat_255_0_0.png", and unparsable text gives white.
        if (Environment.GetEnvironmentVariable("ATOI_FACE_TEX_TEST") is { Length: > 0 } test)
        {
            // 切り分け：顔の絵を 1 色だけで載せる。
            var (fr, fg, fb) = ParseRgb(test);
            var flat = Path.ChangeExtension(texturePath, null) + $"_flat_{fr}_{fg}_{fb}.png";
            using (var image = new Image<Rgba32>(16, 16, new Rgba32((byte)fr, (byte)fg, (byte)fb, 255)))
                image.SaveAsPng(flat);
            texturePath = flat;
            Console.WriteLine($"[FaceOnBody] 切り分け：顔を 1 色の絵 RGB({fr},{fg},{fb}) で描く");
        }

        var basePath = Path.ChangeExtension(texturePath, null);
        // The tick suffix gives each call a new XML file; older files are left where they are.
        var xmlPath = basePath + $"_{DateTime.UtcNow.Ticks}.material.xml";
        // Unlit gives DiffUnlit. A found gloss sidecar gives DiffSpec; otherwise the technique is
        // Diff.
        var techniqueXml = unlit ? "DiffUnlit" : specular == null ? "Diff" : "DiffSpec";
        // Paths are escaped for the XML attributes. The gloss is written with the invariant
        // culture so its decimal separator is always a dot.
        var material = "<material>\n" +
                       $"    <technique name=\"Techniques/{techniqueXml}.xml\" />\n" +
                       $"    <texture unit=\"diffuse\" name=\"{System.Security.SecurityElement.Escape(texturePath)}\" />\n" +
                       (specular == null
                           ? ""
                           : $"    <texture unit=\"specular\" name=\"{System.Security.SecurityElement.Escape(specular.Value.Path)}\" />\n" +
                             $"    <parameter name=\"MatSpecColor\" value=\"1 1 1 {specular.Value.Power.ToString(System.Globalization.CultureInfo.InvariantCulture)}\" />\n") +
                       "    <parameter name=\"MatDiffColor\" value=\"1 1 1 1\" />\n" +
                       "    <cull value=\"none\" />\n" + // 表の向きが取り込んだ顔に保証できないので、裏面も描く
                       "</material>\n";
        File.WriteAllText(xmlPath, material);
        if (specular != null)
            Console.WriteLine($"[FaceOnBody] 唇の艶：スペキュラーの絵 {Path.GetFileName(specular.Value.Path)}・鋭さ {specular.Value.Power:0}（DiffSpec）");

        return xmlPath;
    }

    /// <summary>用意した顔のマテリアルを顔のジオメトリに当てる。</summary>
    public static bool ApplyFaceMaterial(ulong animatedModel, int faceGeometryIndex, string xmlPath, out string error)
    {
        error = "";
        return SetMaterial(animatedModel, faceGeometryIndex, xmlPath, "顔", out error);
    }

    /// <summary>
    /// 試験：照明を当てない描き方にする（ATOI_SKIN_UNLIT=1）。
    /// </summary>
    public static bool SkinUnlitTest
        => Environment.GetEnvironmentVariable("ATOI_SKIN_UNLIT") == "1";

    /// <summary>
    /// Writes a body material and applies it to whichever geometry is not the face. The body is
    /// geometry 1 when the face is 0, and geometry 0 otherwise, so a face index of 2 or -1 puts the
    /// body at 0.
    /// </summary>
    public static bool ApplyBodyVertexColor(
        ulong animatedModel,
        int faceGeometryIndex,
        string workDirectory,
        string? collarTexturePath,
        out string error)
    {
        var bodyGeometryIndex = faceGeometryIndex == 0 ? 1 : 0;
        var xmlPath = PrepareBodyVertexColorXml(workDirectory, collarTexturePath);
        return SetMaterial(animatedModel, bodyGeometryIndex, xmlPath, "体", out error);
    }

    /// <summary>体のマテリアル XML（body_vcol_*.material.xml）を書いてパスを返す。絵が無ければ頂点色だけで描く。</summary>
    public static string PrepareBodyVertexColorXml(string workDirectory, string? collarTexturePath)
    {
        // The tick suffix keeps each call's XML separate, as for the face.
        var xmlPath = Path.Combine(workDirectory, $"body_vcol_{DateTime.UtcNow.Ticks}.material.xml");
        // The flat-colour test applies only when no collar texture is given. "white" is a shortcut
        // for 255,255,255.
        if (collarTexturePath == null && Environment.GetEnvironmentVariable("ATOI_BODY_TEX_TEST") is { Length: > 0 } test)
        {
            // 切り分け：体を 1 色だけの絵＋頂点色で描く。
            var (fr, fg, fb) = test == "white" ? (255, 255, 255) : ParseRgb(test);
            var flat = Path.Combine(workDirectory, $"body_flat_{fr}_{fg}_{fb}_{DateTime.UtcNow.Ticks}.png");
            using (var image = new Image<Rgba32>(16, 16, new Rgba32((byte)fr, (byte)fg, (byte)fb, 255)))
                image.SaveAsPng(flat);
            collarTexturePath = flat;
            Console.WriteLine($"[FaceOnBody] 切り分け：体を Diff＋1 色の絵 RGB({fr},{fg},{fb}) で描く（頂点色も掛かる）");
        }

        // With no image, a no-texture vertex-colour technique is used, with its unlit variant
        // under the skin test. With an image, Diff with that image is used.
        File.WriteAllText(xmlPath,
            collarTexturePath == null
                ? "<material>\n" +
                  $"    <technique name=\"Techniques/{(SkinUnlitTest ? "NoTextureUnlitVCol" : "NoTextureVCol")}.xml\" />\n" +
                  "    <parameter name=\"MatDiffColor\" value=\"1 1 1 1\" />\n" +
                  "</material>\n"
                : "<material>\n" +
                  "    <technique name=\"Techniques/Diff.xml\" />\n" +
                  $"    <texture unit=\"diffuse\" name=\"{System.Security.SecurityElement.Escape(collarTexturePath)}\" />\n" +
                  "    <parameter name=\"MatDiffColor\" value=\"1 1 1 1\" />\n" +
                  "</material>\n");

        return xmlPath;
    }

    /// <summary>
    /// Expects three comma-separated integers such as "200,180,160". Anything else, for example
    /// "200,180", gives white.
    /// </summary>
    static (int R, int G, int B) ParseRgb(string text)
    {
        var parts = text.Split(',');
        return parts.Length == 3 &&
               int.TryParse(parts[0], out var r) &&
               int.TryParse(parts[1], out var g) &&
               int.TryParse(parts[2], out var b)
            ? (r, g, b)
            : (255, 255, 255);
    }

    /// <summary>マテリアル XML から 1 つマテリアルを作って返す。</summary>
    public static bool CreateMaterial(string xmlPath, string what, out ulong material, out string error)
    {
        error = "";
        // On success the caller owns the handle and must pass it to SetMaterialHandle or destroy
        // it. On failure the handle is set to 0.
        var rc = RbfxBridge.MaterialCreateFromPath(xmlPath, out material);
        if (rc == RbfxApiResult.Ok && RbfxSceneUtilities.IsHandleValid(material))
            return true;
        error = $"{what}のマテリアル作成失敗 rc={rc} err={RbfxBridge.GetLastError()} path={xmlPath}";
        material = 0;
        return false;
    }

    /// <summary>作ったマテリアルを 1 つのジオメトリに当て、自分の参照を手放す。</summary>
    public static bool SetMaterialHandle(ulong animatedModel, int geometryIndex, ulong material, string what, out string error)
    {
        error = "";
        // The handle is destroyed whether or not the assignment succeeded, so the caller must not
        // use it after this call.
        var rc = RbfxBridge.AnimatedModelSetMaterialHandle(animatedModel, (uint)geometryIndex, material);
        RbfxBridge.MaterialDestroy(material);
        if (rc == RbfxApiResult.Ok)
            return true;
        error = $"{what}へのマテリアル設定失敗 rc={rc} err={RbfxBridge.GetLastError()}";
        return false;
    }

    static bool SetMaterial(ulong animatedModel, int geometryIndex, string xmlPath, string what, out string error)
    {
        error = "";
        // Does CreateMaterial and SetMaterialHandle in one step, without handing the handle out.
        var rc = RbfxBridge.MaterialCreateFromPath(xmlPath, out var material);
        if (rc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(material))
        {
            error = $"{what}のマテリアル作成失敗 rc={rc} err={RbfxBridge.GetLastError()} path={xmlPath}";
            return false;
        }

        // モデルに当てたら、自分の生成物は手放す。
        rc = RbfxBridge.AnimatedModelSetMaterialHandle(animatedModel, (uint)geometryIndex, material);
        // As in SetMaterialHandle, the local handle is released even when setting it failed.
        RbfxBridge.MaterialDestroy(material);
        if (rc != RbfxApiResult.Ok)
        {
            error = $"{what}へのマテリアル設定失敗 rc={rc} err={RbfxBridge.GetLastError()}";
            return false;
        }

        return true;
    }
}
