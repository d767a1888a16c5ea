/*
 * Picks a saved garment for a body, turns it into a skinned .mdl on that body's skeleton, and
 * places it in the scene. FindNewest searches each saved copy under the body's folder and returns
 * the newest one that has bone bindings and a height within 0.05 cm of the body. TryBuild then
 * reads that asset's mesh and bindings and checks them against the body seed. It maps the bone
 * names onto the body's bones, can shift the garment outward and can pin sleeves to the upper arm,
 * then writes a garment seed and converts it. TryAttach takes the resulting .mdl path and puts it
 * on its own animated node with a grey, two-sided material.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorroRia.Pattern;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 保存した衣服の資産を人体の骨格に載せて .mdl にし、アニメーションする人体とは別のノードとして置く。
/// </summary>
public static class GarmentOnBody
{
    /// <summary>衣服を法線方向へ外へ逃がす量（cm）。環境変数 EVSALIA_GARMENT_PAD で与える。既定は 0。</summary>
    public static double OutwardPadCm;

    /// <summary>
    /// Runs once, before any member of the class is first used, so the pad is read from the
    /// environment a single time. Later changes to the variable have no effect unless code assigns
    /// OutwardPadCm directly.
    /// </summary>
    static GarmentOnBody()
    {
        var pad = Environment.GetEnvironmentVariable("EVSALIA_GARMENT_PAD");
        // An unset, empty or unparsable value gives 0, and at 0 TryBuild does no outward shift.
        OutwardPadCm = !string.IsNullOrEmpty(pad) && double.TryParse(pad, out var value) ? value : 0d;
    }

    /// <summary>保存した資産を探す。骨ウェイト付きで身長が一致するもののうち、いちばん新しいものを使う。</summary>
    public static Asset? FindNewest(string bodyId, string garmentId, float nativeHeightCm, out string note)
    {
        note = string.Empty;
        // Saves are laid out as UserGarments/bodyId/variant/garmentId/save. Every variant folder
        // is searched, so copies of one garment saved under different variants compete with each
        // other.
        var userRoot = Path.Combine(NorroRia.Storage.AppStoragePaths.UserGarments, bodyId);
        if (!Directory.Exists(userRoot))
        {
            note = $"{bodyId} の保存資産が無い（{userRoot}）";
            return null;
        }

        var found = new List<(Asset Asset, bool Ok)>();
        foreach (var variant in Directory.EnumerateDirectories(userRoot))
        {
            var garmentRoot = Path.Combine(variant, garmentId);
            if (!Directory.Exists(garmentRoot)) continue;
            foreach (var save in Directory.EnumerateDirectories(garmentRoot))
            {
                var bindings = Path.Combine(save, "garment_bindings.json");
                var mesh = Path.Combine(save, "draped_mesh.json");
                var manifest = Path.Combine(save, "manifest.json");
                // A save counts as a candidate only when all three files are present. Folders
                // missing any of them are skipped silently and are not included in the counts in
                // the note.
                if (!File.Exists(bindings) || !File.Exists(mesh) || !File.Exists(manifest)) continue;

                // 身長は manifest から。骨ウェイトは bindings から。
                float height = 0;
                // The file's write time is used as the save time unless the manifest holds a
                // parseable SavedAtUtc.
                DateTime savedAt = File.GetLastWriteTimeUtc(manifest);
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
                    // When TargetHeightCm is missing or not a number, height stays 0, so the asset
                    // fails the height match later against any real body height.
                    if (doc.RootElement.TryGetProperty("TargetHeightCm", out var h) && h.ValueKind == JsonValueKind.Number)
                        height = h.GetSingle();
                    if (doc.RootElement.TryGetProperty("SavedAtUtc", out var t) && t.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(t.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                        savedAt = dt;
                }
                catch { }

                var hasBones = false;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(bindings));
                    // Only the presence of a bone_bindings object is checked here. Whether its
                    // contents fit the mesh is decided later, in TryBuild.
                    hasBones = doc.RootElement.TryGetProperty("bone_bindings", out var b) && b.ValueKind == JsonValueKind.Object;
                }
                catch { }

                // Unusable copies are kept too, so that the failure note can count why each one
                // was rejected.
                found.Add((new Asset(save, bodyId, garmentId, height, savedAt), hasBones));
            }
        }

        if (found.Count == 0)
        {
            note = $"{bodyId}/{garmentId} の保存資産が1つも無い";
            return null;
        }

        // 骨ウェイト付き **かつ** 身長の一致するもの。
        var usable = found
            .Where(f => f.Ok && MathF.Abs(f.Asset.TargetHeightCm - nativeHeightCm) < 0.05f)
            .OrderByDescending(f => f.Asset.SavedAtUtc)
            .ToArray();
        if (usable.Length == 0)
        {
            // These two counts do not overlap: an asset with no bones is counted only as no-bones,
            // even if its height is also wrong.
            var noBones = found.Count(f => !f.Ok);
            var noHeight = found.Count(f => f.Ok && MathF.Abs(f.Asset.TargetHeightCm - nativeHeightCm) >= 0.05f);
            note = $"{bodyId}/{garmentId} は {found.Count}件あるが使えるものが無い"
                   + $"（ボーンウェイト無し {noBones}件・身長が{nativeHeightCm:F0}cmでない {noHeight}件）。"
                   + "衣服デザインの画面で**管理者として**人体を読み直してから保存し直すこと";
            return null;
        }
        note = $"{found.Count}件中 {usable.Length}件が使える。いちばん新しいもの（{usable[0].Asset.SavedAtUtc:yyyy-MM-dd HH:mm}）を使う";
        return usable[0].Asset;
    }

    /// <summary>
    /// One saved garment folder, with the paths of its mesh and bindings files derived from Dir.
    /// </summary>
    public sealed record Asset(string Dir, string BodyId, string GarmentId, float TargetHeightCm, DateTime SavedAtUtc)
    {
        public string DrapedMeshPath => Path.Combine(Dir, "draped_mesh.json");
        public string BindingsPath => Path.Combine(Dir, "garment_bindings.json");
    }

    /// <summary>
    /// VerticesCm holds the positions after any outward shift. Bindings is the same object that
    /// TryBuild read and may have modified, so its weights match what went into the .mdl.
    /// </summary>
    public sealed record Built(string MdlPath, Vec3[] VerticesCm, int[][] Triangles, GarmentBoneBindingsSnapshot Bindings, string Note);

    /// <summary>
    /// Convenience overload that leaves sleeve weights unchanged.
    /// </summary>
    public static bool TryBuild(Asset asset, string bodySeedJsonPath, string workDir, out Built? built, out string error)
        => TryBuild(asset, bodySeedJsonPath, workDir, sleeveFollowsUpperArm: false, out built, out error);

    /// <summary>
    /// Every failure returns false with a reason in error instead of throwing; any exception,
    /// including malformed JSON, ends up in the catch at the bottom.
    /// </summary>
    public static bool TryBuild(Asset asset, string bodySeedJsonPath, string workDir, bool sleeveFollowsUpperArm, out Built? built, out string error)
    {
        built = null;
        error = string.Empty;
        try
        {
            // 1. 衣服メッシュ。
            using var meshDoc = JsonDocument.Parse(File.ReadAllText(asset.DrapedMeshPath));
            var vertices = meshDoc.RootElement.GetProperty("VerticesCm").EnumerateArray()
                .Select(a => { var v = a.EnumerateArray().Select(x => x.GetDouble()).ToArray(); return new Vec3(v[0], v[1], v[2]); })
                .ToArray();
            var triangles = meshDoc.RootElement.GetProperty("Triangles").EnumerateArray()
                .Select(a => a.EnumerateArray().Select(x => x.GetInt32()).ToArray()).ToArray();
            if (vertices.Length == 0 || triangles.Length == 0) { error = "draped_mesh.json が空"; return false; }

            // 2. 焼いた骨ウェイト（記録006）。頂点数に対して使えるものだけ受け取る。
            using var bindDoc = JsonDocument.Parse(File.ReadAllText(asset.BindingsPath));
            if (!bindDoc.RootElement.TryGetProperty("bone_bindings", out var bindElement)
                || bindElement.ValueKind != JsonValueKind.Object)
            { error = "bone_bindings が無い（古い資産）"; return false; }
            var bindings = JsonSerializer.Deserialize<GarmentBoneBindingsSnapshot>(bindElement);
            if (bindings is null) { error = "bone_bindings を読めない"; return false; }
            // IsUsable is given the vertex count, so bindings saved for a different mesh are
            // rejected before any remapping.
            if (!bindings.IsUsable(vertices.Length, out var whyBad))
            { error = "bone_bindings が使えない: " + whyBad; return false; }

            // 2'. 三角形の向きをそろえる。本数が変わったときは元のまま使う。
            var (fixedTriangles, orientationNote) = MeshOrientation.Orient(vertices, triangles);
            // The oriented set is accepted only when it has the same number of triangles as the
            // original. Otherwise the original winding is kept, but orientationNote still goes
            // into the result note.
            if (fixedTriangles.Length == triangles.Length) triangles = fixedTriangles;

            // 3. 組み込みの人体シード（骨格1本＋ベースのエンプティ）。
            using var seedDoc = JsonDocument.Parse(File.ReadAllText(bodySeedJsonPath));
            var seedRoot = seedDoc.RootElement;
            if (!seedRoot.TryGetProperty("base_empties", out var baseEmpties)
                || !seedRoot.TryGetProperty("skeleton", out var skeleton))
            { error = "人体シードに base_empties / skeleton が無い"; return false; }

            var nativeHeight = seedRoot.TryGetProperty("metadata", out var metadata)
                && metadata.TryGetProperty("height_cm", out var heightElement)
                && heightElement.ValueKind == JsonValueKind.Number ? heightElement.GetSingle() : 0f;
            // A seed without a positive height_cm skips this check. Otherwise the tolerance is the
            // same 0.05 cm that FindNewest uses.
            if (nativeHeight > 0 && MathF.Abs(nativeHeight - asset.TargetHeightCm) > 0.05f)
            {
                error = $"資産は身長{asset.TargetHeightCm:F0}cm、体はネイティブ{nativeHeight:F0}cm。"
                      + "身長ベイクした衣服はそのまま出せない（二重に伸びる）";
                return false;
            }

            // 4. 衣服の骨インデックス列（記録006は人体の並びに写してあるが、安全のため名前で引き直す）。
            var bodyBoneNames = skeleton.GetProperty("bones").EnumerateArray()
                .Select(b => b.GetProperty("name").GetString() ?? "").ToArray();
            var boneToIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            // If a name appears twice in the body skeleton, the later index wins.
            for (var i = 0; i < bodyBoneNames.Length; i++) boneToIndex[bodyBoneNames[i]] = i;

            var remapped = new int[bindings.Indices.Length];
            var missing = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < remapped.Length; i++)
            {
                // Each stored index points into the garment's own BoneNames. That name is then
                // looked up in the body's skeleton, so the garment's bone order does not need to
                // match the body's.
                var name = bindings.BoneNames[bindings.Indices[i]];
                if (boneToIndex.TryGetValue(name, out var index)) remapped[i] = index;
                else { remapped[i] = 0; missing.Add(name); }
            }
            // Any unmatched name fails the whole build. At most five names are listed in the
            // error, and the 0 placeholders written above are never used.
            if (missing.Count > 0)
            {
                // 人体の骨格に無い骨を指していればここで知らせる。握りつぶさない。
                error = "衣服が指す骨が人体の骨格に無い: " + string.Join(",", missing.Take(5));
                return false;
            }

            // 5. 指定したときだけ、袖を上腕だけで動かす。
            var sleeveNote = "";
            // This step edits bindings.Weights in place after the remap. The remap used only
            // indices, so its result stays valid.
            if (sleeveFollowsUpperArm)
            {
                sleeveNote = "／" + KeepSleeveOnUpperArm(bindings);
            }

            // 5'. 法線方向へ外へ逃がす（OutwardPadCm。既定は 0 で逃がさない）。
            var vertexNormals = ComputeVertexNormals(vertices, triangles);
            var padNote = "逃がし: なし";
            if (OutwardPadCm > 1e-6)
            {
                // 面の法線をそのまま使わず、隣り合う頂点と平均して滑らかにした向きで逃がす。
                var directions = SmoothDirections(vertexNormals, triangles, 3);
                for (var i = 0; i < vertices.Length; i++)
                {
                    var posed = vertices[i];
                    var dir = directions[i];
                    // Example: with a pad of 0.5 and direction (0,0,1), a vertex at (10,20,30)
                    // moves to (10,20,30.5).
                    vertices[i] = new Vec3(posed.X + dir.X * OutwardPadCm, posed.Y + dir.Y * OutwardPadCm, posed.Z + dir.Z * OutwardPadCm);
                }
                // 逃がしたあとの位置で法線を計算し直す。
                vertexNormals = ComputeVertexNormals(vertices, triangles);
                padNote = $"逃がし: 法線方向へ {OutwardPadCm:F2}cm";
            }

            var uv0 = ReadPanelUv(asset.Dir, vertices.Length);
            Directory.CreateDirectory(workDir);
            // Adding the current tick count makes each build's seed and .mdl file names unique
            // within the same work folder.
            var seedPath = Path.Combine(workDir, $"garment_{asset.GarmentId}_{DateTime.UtcNow.Ticks}.rbfxseed.json");
            // 人体シードと同じ骨格定義を衣服シードの隣に置く。
            var rigdefNote = CopyRigDefinitionBeside(bodySeedJsonPath, seedPath);
            WriteGarmentSeed(seedPath, seedRoot, baseEmpties, skeleton, nativeHeight, asset.GarmentId,
                             vertices, vertexNormals, uv0, triangles, remapped, bindings.Weights);

            // The .mdl gets the seed's name with .rbfxseed.json replaced by .mdl.
            var mdlPath = Path.ChangeExtension(seedPath, ".mdl");
            var rc = RbfxBridge.ConvertRbfxSeedToMdl(seedPath, mdlPath);
            // Both a non-Ok result and a missing output file count as failure.
            if (rc != RbfxApiResult.Ok || !File.Exists(mdlPath))
            { error = $"衣服の .mdl 変換に失敗 rc={rc} err={RbfxBridge.GetLastError()}"; return false; }

            var note = $"衣服 {asset.GarmentId}: 頂点{vertices.Length}・三角形{triangles.Length}・骨{bodyBoneNames.Length}本／"
                     + $"{padNote}{sleeveNote}／{rigdefNote}／写した相手までの距離 最大{bindings.MaxSourceDistanceCm:F2}cm／"
                     + $"{orientationNote.Replace("[MeshOrientation] ", "向き: ")}";
            built = new Built(mdlPath, vertices, triangles, bindings, note);
            return true;
        }
        catch (Exception ex) { error = "衣服を組めなかった: " + ex.Message; return false; }
    }

    /// <summary>
    /// 上腕の重みが半分以上ある頂点から、前腕・手の骨の重みを外して上腕側だけに任せる。
    /// 残った重みは合計1に直す。
    /// </summary>
    private static string KeepSleeveOnUpperArm(GarmentBoneBindingsSnapshot bindings)
    {
        // Weights and indices are laid out flat, width entries per vertex, so slot i of vertex v
        // is at v*width+i.
        var width = bindings.BonesPerVertex;
        var changed = 0;
        var worst = 0f;
        for (var v = 0; v < bindings.VertexCount; v++)
        {
            float upper = 0, wrist = 0, total = 0;
            for (var i = 0; i < width; i++)
            {
                var name = bindings.BoneNames[bindings.Indices[v * width + i]];
                var weight = bindings.Weights[v * width + i];
                total += weight;
                if (name.StartsWith("Upper_arm", StringComparison.Ordinal)) upper += weight;
                else if (name.StartsWith("Lower_arm", StringComparison.Ordinal) || name.Contains("_bone", StringComparison.Ordinal)) wrist += weight;
            }
            // Example: Upper_arm 0.6, Lower_arm 0.3, Spine 0.1. The total is 1 and upper is at
            // least 0.5, so the vertex is changed. Lower_arm drops to 0, left is 0.7, and the
            // weights become 0.857, 0 and 0.143. Here left is always at least upper, which is
            // greater than 0, so the division is defined.
            if (upper < 0.5f * total || wrist <= 0f) continue; // 上腕が主でない頂点には触れない

            for (var i = 0; i < width; i++)
            {
                var name = bindings.BoneNames[bindings.Indices[v * width + i]];
                if (name.StartsWith("Lower_arm", StringComparison.Ordinal) || name.Contains("_bone", StringComparison.Ordinal))
                    bindings.Weights[v * width + i] = 0f;
            }
            var left = total - wrist;
            // Dividing every slot by left makes the remaining weights add up to 1 again.
            for (var i = 0; i < width; i++) bindings.Weights[v * width + i] /= left;
            changed++;
            // worst records the largest share of forearm weight that was removed, for the note.
            worst = MathF.Max(worst, wrist / total);
        }
        return $"袖は上腕だけで動かす: {changed} 点から前腕・指の重みを外した（最大 {worst:F2}）";
    }

    /// <summary>
    /// 組み上がった衣服の.mdlを、アニメーションする人体とは**別**のノードとして置く。
    /// </summary>
    public static bool TryAttach(string mdlPath, out ulong nodeHandle, out ulong modelHandle, Action<string>? log = null)
    {
        nodeHandle = 0;
        modelHandle = 0;
        // Node creation is handed to WigAttacher. If it fails, both handles remain 0 and no
        // material is set.
        if (!WigAttacher.TryCreateAnimatedBodyNode(
            "MotionGarment", mdlPath, out nodeHandle, out modelHandle, log)) return false;

        // The flag is set to 1 so that the model's update-while-invisible setting is enabled.
        RbfxBridge.AnimatedModelSetUpdateInvisible(modelHandle, 1);
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out var material) == RbfxApiResult.Ok)
        {
            RbfxBridge.MaterialSetColorRgba(material, 0.78f, 0.80f, 0.86f, 1f);
            // Garment panels are single-layer shells, so their inner faces would disappear under
            // back-face culling.
            RbfxBridge.MaterialSetCullMode(material, 0); // 裏面も描く
            RbfxBridge.AnimatedModelSetMaterialHandle(modelHandle, 0, material);
        }
        else RbfxBridge.AnimatedModelSetMaterialPath(modelHandle, "Materials/DefaultGrey.xml");
        return true;
    }


    /// <summary>
    /// 骨格定義を**人体シードと同じもの**にそろえるため、衣服シードの隣へ写す。
    /// </summary>
    private static string CopyRigDefinitionBeside(string bodySeedJsonPath, string garmentSeedPath)
    {
        var bodyDir = Path.GetDirectoryName(bodySeedJsonPath);
        if (bodyDir is null) return "rigdef: 人体シードの場所が分からない";

        // 人体シードと同じ名前の .rigdef.json を最初に探す。
        var sibling = bodySeedJsonPath.EndsWith(".rbfxseed.json", StringComparison.OrdinalIgnoreCase)
            ? bodySeedJsonPath[..^".rbfxseed.json".Length] + ".rigdef.json" : string.Empty;
        var source = new[]
        {
            sibling,
            Path.Combine(bodyDir, "rigdef-1.json"),
            Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed", "rigdef-1.json"),
        }.FirstOrDefault(path => path.Length > 0 && File.Exists(path));

        // The copy is always named rigdef-1.json in the work folder, so every build there
        // overwrites the previous one.
        var target = Path.Combine(Path.GetDirectoryName(garmentSeedPath)!, "rigdef-1.json");
        if (source is null)
            return "**rigdef が人体シードの隣に無い**（組み込みの定義になるので骨が体とずれる恐れ）";

        File.Copy(source, target, overwrite: true);
        return $"rigdef: {Path.GetFileName(source)} を写した（体と同じ骨格定義）";
    }

    // 各頂点の向きを、隣り合う頂点の向きと足し合わせて正規化することを rounds 回くり返す。
    private static Vec3[] SmoothDirections(Vec3[] directions, int[][] triangles, int rounds)
    {
        // For each vertex, the other two corners of every triangle it belongs to are added to its
        // list. Shared edges therefore appear more than once, and those neighbours count more
        // heavily in the sum.
        var adjacency = new List<int>[directions.Length];
        for (var i = 0; i < adjacency.Length; i++) adjacency[i] = new List<int>();
        foreach (var tri in triangles)
            for (var k = 0; k < 3; k++) { adjacency[tri[k]].Add(tri[(k + 1) % 3]); adjacency[tri[k]].Add(tri[(k + 2) % 3]); }

        var current = (Vec3[])directions.Clone();
        for (var r = 0; r < rounds; r++)
        {
            var next = new Vec3[current.Length];
            for (var i = 0; i < current.Length; i++)
            {
                // The sum starts from the vertex's own direction, so every vertex keeps some of
                // its previous direction in each round.
                var sum = current[i];
                foreach (var j in adjacency[i]) sum = new Vec3(sum.X + current[j].X, sum.Y + current[j].Y, sum.Z + current[j].Z);
                next[i] = sum.Normalized();
            }
            // Each round reads only the previous round's values. This double buffer keeps the
            // result independent of the order in which vertices are visited.
            current = next;
        }
        return current;
    }

    private static Vec3[] ComputeVertexNormals(Vec3[] vertices, int[][] triangles)
    {
        var normals = new Vec3[vertices.Length];
        foreach (var tri in triangles)
        {
            var origin = vertices[tri[0]]; var n = vertices[tri[1]];
            // The cross product is not normalized, so larger triangles pull the vertex normal more
            // strongly. Its direction depends on the triangle's winding.
            var face = (n - origin).Cross(vertices[tri[2]] - origin);
            foreach (var index in tri) normals[index] = new Vec3(normals[index].X + face.X, normals[index].Y + face.Y, normals[index].Z + face.Z);
        }
        for (var i = 0; i < normals.Length; i++)
        {
            var len = normals[i].Length();
            // A vertex that no triangle uses, or whose face normals cancel out, gets (0,1,0)
            // instead of a zero vector.
            normals[i] = len > 1e-9 ? new Vec3(normals[i].X / len, normals[i].Y / len, normals[i].Z / len) : new Vec3(0, 1, 0);
        }
        return normals;
    }

    private static double[] ReadPanelUv(string assetDir, int vertexCount)
    {
        // パネル見取り図（記録003）の各パネルのUVを、頂点へ写す。
        var uv = new double[vertexCount * 2];
        var layoutPath = Path.Combine(assetDir, "panel_uv_layout.json");
        if (!File.Exists(layoutPath)) return uv;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(layoutPath));
            var seen = new bool[vertexCount];
            foreach (var panelElement in doc.RootElement.GetProperty("panels").EnumerateArray())
            {
                var render = panelElement.GetProperty("render_to_physics").EnumerateArray().Select(x => x.GetInt32()).ToArray();
                var panelUv = panelElement.GetProperty("uv").EnumerateArray()
                    .Select(a => a.EnumerateArray().Select(x => x.GetDouble()).ToArray()).ToArray();
                for (var i = 0; i < render.Length && i < panelUv.Length; i++)
                {
                    var index = render[i];
                    // Out-of-range indices are skipped. When a vertex is shared between panels,
                    // the first panel in file order sets its UV.
                    if (index < 0 || index >= vertexCount || seen[index]) continue;
                    uv[index * 2] = panelUv[i][0];
                    uv[index * 2 + 1] = panelUv[i][1];
                    seen[index] = true;
                }
            }
        }
        catch { }
        return uv;
    }

    /// <summary>衣服のシード。**人体シードの base_empties と骨格をそのまま受け継ぐ**。</summary>
    private static void WriteGarmentSeed(string path, JsonElement seedRoot, JsonElement baseEmpties, JsonElement skeleton,
                                          float nativeHeightCm, string garmentId,
                                          Vec3[] vertices, Vec3[] normals, double[] uv, int[][] triangles,
                                          int[] boneIndices, float[] boneWeights)
    {
        using var stream = File.Create(path);
        using var w = new Utf8JsonWriter(stream);
        w.WriteStartObject();
        // The body_mesh object reuses the body seed's base_empties and skeleton exactly as they
        // are, so the garment's bone indices refer to the same bones as the body's.
        w.WriteString("version", "rbfxseed-3");
        w.WritePropertyName("metadata");
        w.WriteStartObject();
        w.WriteString("source", "NorroRia GarmentOnBody");
        w.WriteString("unit", "meter");
        w.WriteString("up_axis", "Z");
        w.WriteBoolean("char_like_flip_axes", true);
        if (nativeHeightCm > 0) w.WriteNumber("height_cm", nativeHeightCm);
        w.WriteEndObject();
        w.WritePropertyName("base_empties");
        baseEmpties.WriteTo(w);
        w.WritePropertyName("body_mesh");
        w.WriteStartObject();
        w.WriteString("name", "garment_" + garmentId);
        w.WriteString("id", "garment");
        w.WriteString("material_id", "mat_garment_" + garmentId);
        w.WriteNumber("vertex_count", vertices.Length);
        // Positions are written exactly as they are in memory, with no unit scaling in this
        // method.
        WriteNumbers(w, "positions", vertices.SelectMany(v => new[] { v.X, v.Y, v.Z }));
        WriteNumbers(w, "normals", normals.SelectMany(v => new[] { v.X, v.Y, v.Z }));
        WriteNumbers(w, "uv0", uv);
        w.WritePropertyName("indices");
        w.WriteStartArray();
        // Only the first three indices of each triangle are written.
        foreach (var tri in triangles) { w.WriteNumberValue(tri[0]); w.WriteNumberValue(tri[1]); w.WriteNumberValue(tri[2]); }
        w.WriteEndArray();
        w.WritePropertyName("bone_indices");
        w.WriteStartArray();
        // These are the indices remapped to the body's skeleton, paired slot by slot with
        // bone_weights.
        foreach (var idx in boneIndices) w.WriteNumberValue(idx);
        w.WriteEndArray();
        WriteNumbers(w, "bone_weights", boneWeights.Select(x => (double)x));
        w.WriteEndObject(); // body_mesh
        w.WritePropertyName("skeleton");
        skeleton.WriteTo(w);
        w.WriteEndObject();
        // The writer buffers its output, so it is flushed before the stream is disposed.
        w.Flush();
    }

    private static void WriteNumbers(Utf8JsonWriter w, string name, IEnumerable<double> values)
    {
        w.WritePropertyName(name);
        w.WriteStartArray();
        foreach (var v in values) w.WriteNumberValue(v);
        w.WriteEndArray();
    }

}
