/*
 * Builds front, back and sleeve pattern pieces from a loaded base torso, flattens them to UV with
 * LscmSolver, can recut the neckline in UV space, draws the result through _drawable, and writes a
 * checker PNG with sidecar files for each piece. The button handlers read parameters with
 * ReadParams and then share a few pipelines. Each pipeline disables the buttons, yields once so
 * the status text can render, runs the heavy work on the thread pool, and re-enables the buttons
 * in finally. Every build overwrites _lastBuiltPanels. Bone-weight transfer checks the body model
 * vertex by vertex against the seed JSON before it maps weights onto _clothParticleBuffer.
 */
using System.Runtime.InteropServices;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Point = Microsoft.Maui.Graphics.Point;
using Microsoft.Maui.Graphics.Text;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : NorroRia.Rbfx.RbfxHostPage, NorroRia.Ui.IChromePage
{
    /// <summary>
    /// Returns a null snapshot together with a status string for every failure, including thrown
    /// exceptions caught below, so callers only need to check Snapshot for null.
    /// </summary>
    private (GarmentBoneBindingsSnapshot? Snapshot, string Status) TryTransferBoneWeights(BodyMeshLoader.BodyPattern pattern, float nativeHeightCm, float targetHeightCm)
    {
        try
        {
            var cloth = _clothParticleBuffer;
            if (cloth == null || cloth.Length == 0) return (null, "ボーンウェイト: 布の頂点が無い");
            if (!RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle)) return (null, "ボーンウェイト: 人体メッシュが読まれていない");
            // A nonzero return code and an empty position buffer both count as failure here.
            if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(_bodyStaticModelHandle, 0, out var mdlPosBuffer, out _, out var mdlIndices, _ => { }) != 0 || mdlPosBuffer.Count == 0)
                return (null, "ボーンウェイト: 人体メッシュの頂点を読めない");

            BodySeedSkin.Result torso;
            using (var fs = File.OpenRead(pattern.JsonPath))
                torso = BodySeedSkin.Load(fs);
            // Seed and model vertices are paired by index, so their counts must match exactly;
            // 5000 against 4998 is rejected.
            if (torso.VertexCount != mdlPosBuffer.Count)
                return (null, $"ボーンウェイト: .mdl とシードの頂点数が違う（{mdlPosBuffer.Count} 対 {torso.VertexCount}）");
            // Per vertex, the horizontal difference is the larger of |dX| and |dZ|, X taken against
            // the seed mirrored on X as the engine imports it. Only that value can reject the pair,
            // against the 0.05 limit. The Y difference is measured but only reported, so the two
            // meshes may differ in height.
            double maxHorizontalDiff = 0, maxVerticalDiff = 0;
            for (int i = 0; i < torso.VertexCount; i++)
            {
                maxHorizontalDiff = Math.Max(maxHorizontalDiff, Math.Max(Math.Abs(mdlPosBuffer[i].X + torso.Vertices[i].X), Math.Abs(mdlPosBuffer[i].Z - torso.Vertices[i].Z)));
                maxVerticalDiff = Math.Max(maxVerticalDiff, Math.Abs(mdlPosBuffer[i].Y - torso.Vertices[i].Y));
            }
            if (maxHorizontalDiff > 0.05)
                return (null, $"ボーンウェイト: .mdl とシードの頂点の並びが合わない（X/Z の差 最大 {maxHorizontalDiff:F3}cm）");
            // Keeps the seed's other data but swaps in the model's positions and indices, so the
            // weights are transferred in the model's space.
            var torsoMdlSpace = torso with { Vertices = mdlPosBuffer.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray(), Indices = mdlIndices.ToArray() };
            var clothVtx = cloth.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
            var transfer = BoneWeightTransfer.Transfer(torsoMdlSpace, clothVtx);
            var snap = GarmentBoneBindingsSnapshot.From(torsoMdlSpace, transfer, pattern.BodyId, targetHeightCm);
            // The height counts as native when target and native heights differ by less than
            // ConvergenceHangingNoProgressCm; otherwise the status reports a bake to the target
            // height.
            string status = $"ボーンウェイト: 骨{snap.BoneNames.Length}本・写した相手までの距離 最大{snap.MaxSourceDistanceCm:F2}cm" +
                $"（.mdl とシードの並びの差 X/Z {maxHorizontalDiff:F3}cm・Y {maxVerticalDiff:F3}cm{(Math.Abs(targetHeightCm - nativeHeightCm) < ConvergenceHangingNoProgressCm ? "、ネイティブ身長" : $"、身長{targetHeightCm:F0}cmへベイク")}）";
            Console.WriteLine("[BoneBindings] " + status);
            return (snap, status);
        }
        catch (Exception ex) { return (null, "ボーンウェイト: 写せなかった（" + ex.Message + "）"); }
    }

    /// <summary>
    /// Front and back use the same path and differ only in which panel arrays and shoulder indices
    /// the selector picks, the neckline drop ratio and the texture name.
    /// </summary>
    private async void OnBuildFrontClicked(object? sender, EventArgs e)
    {
        var pp = ReadParams();
        await RunFromBasicTorsoAsync(b => (b.FrontVertices, b.FrontTriangles, b.FrontSnpLeftIndex, b.FrontSnpRightIndex),
            "前身頃", pp, necklineDropRatio: pp.FrontNecklineDropRatio, textureFileBaseName: "front");
    }

    private async void OnBuildBackClicked(object? sender, EventArgs e)
    {
        var pp = ReadParams();
        await RunFromBasicTorsoAsync(b => (b.BackVertices, b.BackTriangles, b.BackSnpLeftIndex, b.BackSnpRightIndex),
            "後ろ見頃", pp, necklineDropRatio: pp.BackNecklineDropRatio, textureFileBaseName: "back");
    }

    /// <summary>展開図を作らず、3D版型のX/Zをそのまま平面に落として描く（袖ぐり分離の見え方確認用）。</summary>
    private async void OnProjectFrontClicked(object? sender, EventArgs e)
    {
        var pp = ReadParams();
        // Only the mesh build is moved to the thread pool; the torso load is awaited inside the
        // callback that ProjectAsync runs.
        await ProjectAsync(async () =>
        {
            var torso = await LoadBasicTorsoAsync();
            BuiltPanels built = await Task.Run(() => PanelMeshBuilder.Build(torso, pp));
            _lastBuiltPanels = built;
            Console.WriteLine($"=== 前身頃(3D投影) diagnostics ===\n{built.DiagnosticsText}");
            return ("前身頃(3D投影・LSCM無し・C#生成)", built.FrontVertices, built.FrontTriangles);
        });
    }

    private async void OnProjectBackClicked(object? sender, EventArgs e)
    {
        // Same as the front projection, but it returns the back panel arrays.
        var pp = ReadParams();
        await ProjectAsync(async () =>
        {
            var torso = await LoadBasicTorsoAsync();
            BuiltPanels built = await Task.Run(() => PanelMeshBuilder.Build(torso, pp));
            _lastBuiltPanels = built;
            Console.WriteLine($"=== 後ろ見頃(3D投影) diagnostics ===\n{built.DiagnosticsText}");
            return ("後ろ見頃(3D投影・LSCM無し・C#生成)", built.BackVertices, built.BackTriangles);
        });
    }

    private async void OnBuildSleeveClicked(object? sender, EventArgs e)
    {
        var pp = ReadParams();
        await BuildSleeveAsync(pp);
    }

    /// <summary>
    /// The sleeve is drafted from the measured armhole lengths of the flattened front and back
    /// panels, so both panels are built and solved first.
    /// </summary>
    private async Task BuildSleeveAsync(PatternParams pp)
    {
        try
        {
            SetButtonsEnabled(false);
            StatusLabel.Text = "袖生成中（前後パネルのLSCM展開→AH測定→袖作図）...";
            // This short delay yields so the status text and the disabled buttons can render
            // before the heavy work starts.
            await Task.Delay(1);

            // The whole chain, including the torso load, runs on the thread pool, so
            // _lastBuiltPanels is assigned from a background thread here.
            var sleeve = await Task.Run(async () =>
            {
                var torso = await LoadBasicTorsoAsync();
                BuiltPanels built = PanelMeshBuilder.Build(torso, pp);
                _lastBuiltPanels = built;

                LscmResult front = LscmSolver.Solve(built.FrontVertices, built.FrontTriangles);
                LscmResult back = LscmSolver.Solve(built.BackVertices, built.BackTriangles);

                // Armhole length is measured along the flattened UV outline, not along the 3D
                // mesh.
                double armholeFront = MeasureArmholeUV(front.U, front.V, built.FrontArmholeVertexIndices);
                double armholeBack = MeasureArmholeUV(back.U, back.V, built.BackArmholeVertexIndices);

                var (su, sv, faces) = SleeveBuilder.Build(armholeFront, armholeBack, pp);
                return (su, sv, faces, armholeFront, armholeBack);
            });

            var (su, sv, faces, armholeFront, armholeBack) = sleeve;
            SetStatus($"袖生成完了: {su.Length}頂点 / {faces.Length}面");
            _drawable.SetData(su, sv, faces);
            PatternGraphicsView.Invalidate();

            // One sleeve texture is rendered and then copied, overwriting, to left_sleeve and
            // right_sleeve. The copies reuse the same UV bounds, so both sleeves share one layout.
            var tex = await ExportCheckerTextureAsync("sleeve", su, sv, faces, PatternTextureDirectory());
            WritePatternTextureSidecars("sleeve", tex, su, sv);
            foreach (string n in new[] { "left_sleeve", "right_sleeve" })
            {
                string p = Path.Combine(PatternTextureDirectory(), n + ".png");
                File.Copy(tex.Path, p, true);
                WritePatternTextureSidecars(n, (p, tex.UMin, tex.UMax, tex.VMin, tex.VMax), su, sv);
            }
            CachePatternTexture("sleeve", tex.Path, pp);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"エラー: {ex.Message}";
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    /// <summary>袖ぐりに沿って並んだUV頂点を順に結んだ折れ線の長さを返す。</summary>
    private static double MeasureArmholeUV(double[] u, double[] v, int[] armholeIdx)
    {
        // Sums the open polyline, so the last point is never joined back to the first. Example:
        // indices mapping to (0,0), (3,4) and (3,10) give 5 + 6 = 11. Fewer than two indices
        // return 0.
        double sum = 0;
        for (int i = 1; i < armholeIdx.Length; i++)
        {
            double du = u[armholeIdx[i]] - u[armholeIdx[i - 1]];
            double dv = v[armholeIdx[i]] - v[armholeIdx[i - 1]];
            sum += Math.Sqrt(du * du + dv * dv);
        }
        return sum;
    }

    /// <summary>版型メッシュのX,Zをそのまま平面に落として表示する（展開・切り直しは一切しない）。</summary>
    private async Task ProjectAsync(Func<Task<(string Label, Vec3[] Vertices, int[][] Triangles)>> load)
    {
        try
        {
            SetButtonsEnabled(false);
            StatusLabel.Text = "読み込み・メッシュ構築中...";
            await Task.Delay(1);

            (string label, Vec3[] vertices, int[][] triangles) = await load();
            // X becomes the horizontal draw axis and Z the vertical one; Y is dropped entirely.
            var drawU = vertices.Select(v => v.X).ToArray();
            var drawV = vertices.Select(v => v.Z).ToArray();
            StatusLabel.Text = $"{label}: {vertices.Length}頂点 / {triangles.Length}面（X,Zをそのまま表示）";
            _drawable.SetData(drawU, drawV, triangles);
            PatternGraphicsView.Invalidate();
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"エラー: {ex.Message}";
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    /// <summary>
    /// The selector lets front and back share one path; the tuple also carries the left and right
    /// shoulder-point indices that ExecuteAsync uses for the recut.
    /// </summary>
    private async Task RunFromBasicTorsoAsync(Func<BuiltPanels, (Vec3[] Vertices, int[][] Triangles, int snpLeftIndex, int snpRightIndex)> select, string label, PatternParams pp, double necklineDropRatio, string textureFileBaseName)
    {
        await ExecuteAsync(async () =>
        {
            var torso = await LoadBasicTorsoAsync();
            BuiltPanels built = await Task.Run(() => PanelMeshBuilder.Build(torso, pp));
            _lastBuiltPanels = built;
            (Vec3[] vertices, int[][] triangles, int snpLeftIndex, int snpRightIndex) = select(built);
            return ($"{label}（基本トルソから生成）", vertices, triangles, built.DiagnosticsText, snpLeftIndex, snpRightIndex);
        }, necklineDropRatio, textureFileBaseName, shoulderAngleDeg: pp.ShoulderAngleDeg);
    }

    /// <summary>
    /// Runs load, LSCM solve, optional neckline recut, drawing and optional texture export in that
    /// order. shoulderAngleDeg is 25 only when the caller passes nothing.
    /// </summary>
    private async Task ExecuteAsync(Func<Task<(string Label, Vec3[] Vertices, int[][] Triangles, string? Diagnostics, int SnpLeftIndex, int SnpRightIndex)>> loadAndBuild, double? necklineDropRatio = null,
        string? textureFileBaseName = null, double shoulderAngleDeg = 25)
    {
        var cacheParams = ReadParams();
        try
        {
            StatusLabel.Text = "読み込み・メッシュ構築中...";
            SetButtonsEnabled(false);
            await Task.Delay(1);

            // Diagnostics are printed only when the builder returned some.
            var (label, vertices, triangles, diag, snpLeftIndex, snpRightIndex) = await loadAndBuild();
            if (diag != null) Console.WriteLine($"=== {label} diagnostics ===\n{diag}");

            StatusLabel.Text = $"{label}: {vertices.Length}頂点 / {triangles.Length}面 でLSCM計算中...";
            await Task.Delay(1);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Only the solve is timed, and the elapsed milliseconds go into the status line.
            LscmResult result = await Task.Run(() => LscmSolver.Solve(vertices, triangles));
            sw.Stop();
            SetStatus($"{label}: {vertices.Length}頂点 / {triangles.Length}面（LSCM {sw.ElapsedMilliseconds}ms）");

            var drawU = result.U;
            var drawV = result.V;
            var drawTriangles = triangles;
            // The pattern rejects null, zero and negative ratios, so the recut runs only for a
            // positive drop ratio.
            if (necklineDropRatio is > 0 && necklineDropRatio is double frac)
            {
                bool isBack = textureFileBaseName == "back";
                // A negative index means no shoulder point; the shoulder dictionary exists only
                // when both indices are valid.
                Dictionary<string, (double U, double V)>? sleeveBoundary = snpLeftIndex >= 0 && snpRightIndex >= 0
                    ? new Dictionary<string, (double, double)>(StringComparer.Ordinal)
                    {
                        ["leftShoulder"] = (result.U[snpLeftIndex], result.V[snpLeftIndex]),
                        ["rightShoulder"] = (result.U[snpRightIndex], result.V[snpRightIndex]),
                    }
                    : null;
                // With shoulder points, the measure is |U left| + |U right|, which is their spread
                // when they lie on opposite sides of U = 0. Without them, it is the full U extent.
                // Example: shoulders at U -0.10 and 0.12 give 0.22, and a ratio of 0.5 gives a
                // drop of 0.11.
                double measure = sleeveBoundary is { } sb && sb.TryGetValue("leftShoulder", out var lSp) && sb.TryGetValue("rightShoulder", out var rSp)
                    ? Math.Abs(lSp.U) + Math.Abs(rSp.U)
                    : result.U.Length > 0 ? result.U.Max() - result.U.Min() : 0;
                // The status line below multiplies this value by 100 before printing it with a cm
                // label.
                double dropCm = frac * measure;
                (drawU, drawV, drawTriangles) = NecklineRecut.Apply(result.U, result.V, triangles, dropCm, isBack, null, sleeveBoundary, shoulderAngleDeg, snpLeftIndex, snpRightIndex);
                if (ShowDetailedCheckOutput)
                    StatusLabel.Text += $"\n襟下がり={dropCm*100:F0}cmで再カット: {drawU.Length}頂点 / {drawTriangles.Length}面";
                if (sleeveBoundary != null && sleeveBoundary.TryGetValue("leftShoulder", out var lSp2) && sleeveBoundary.TryGetValue("rightShoulder", out var rSp2))
                {
                    // The neck marker sits at U = 0, below the lower shoulder by the drop and by
                    // at least 1e-4. Example: shoulder V values 0.30 and 0.32 with a drop of 0.11
                    // give 0.19.
                    double neckZ = Math.Min(lSp2.V, rSp2.V) - Math.Max(1e-4, dropCm);
                    _drawable.SetMarkerPoints(new[] { (lSp2.U, lSp2.V), (rSp2.U, rSp2.V), (0.0, neckZ) });
                }
                else _drawable.SetMarkerPoints([]);
            }
            else
            {
                // Clears any markers left from an earlier build so they do not draw over this
                // piece.
                _drawable.SetMarkerPoints([]);
            }
            // When a recut happened, the drawn data and the exported texture are the recut mesh,
            // not the raw LSCM output.
            _drawable.SetData(drawU, drawV, drawTriangles);
            PatternGraphicsView.Invalidate();

            if (textureFileBaseName != null)
            {
                var tex = await ExportCheckerTextureAsync(textureFileBaseName, drawU, drawV, drawTriangles, PatternTextureDirectory());
                WritePatternTextureSidecars(textureFileBaseName, tex, drawU, drawV);
                // The cache entry stores the parameters as read when this build started.
                CachePatternTexture(textureFileBaseName, tex.Path, cacheParams);
            }
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"エラー: {ex.Message}";
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    /// <summary>部品ごとの、濃い方の市松マスの色。</summary>
    private static Rgba32 DarkSquareColor(string pieceId) => pieceId switch
    {
        "collar_stand" => new Rgba32(38, 92, 168, 255),
        "collar_fall" or "collar_fall_right" => new Rgba32(198, 88, 32, 255),
        "placket" => new Rgba32(32, 132, 88, 255),
        "pocket" => new Rgba32(140, 56, 152, 255),
        "lapel_right" or "lapel_left" => new Rgba32(168, 52, 76, 255),
        "pants_front_right" or "pants_front_left" => new Rgba32(38, 92, 168, 255),
        "pants_back_right" or "pants_back_left" => new Rgba32(198, 88, 32, 255),
        _ => new Rgba32(0x11, 0x11, 0x11, 0xFF),
    };

    /// <summary>部品ごとの市松マスの大きさ(m)。</summary>
    private static float CheckerTileM(string pieceId) => pieceId switch
    {
        "placket" or "pocket" => 0.05f,
        "lapel_left" or "lapel_right" => 0.025f,
        _ => 0.05f,
    };

    /// <summary>UV座標を市松模様PNGにして書き出す。</summary>
    private static async Task<(string Path, float UMin, float UMax, float VMin, float VMax)> ExportCheckerTextureAsync(
        string baseName, double[] u, double[] v, int[][] triangles, string? outputDirectory = null, Rgba32? darkSquareColor = null, float checkerTileM = 0.05f)
    {
        // Falls back to the same near-black colour as DarkSquareColor's default case.
        Rgba32 darkColor = darkSquareColor ?? new Rgba32(0x11, 0x11, 0x11, 0xFF);
        // Resolution is at least 800 px/m and rises so that each tile spans about 40 pixels: a
        // 0.025 tile gives 1600 px/m and a 0.05 tile gives 800.
        float pixelsPerMeter = Math.Max(800f, 40f / Math.Max(checkerTileM, 0.0001f));

        // Bounds cover every vertex, including any that no triangle uses.
        float uMin = float.MaxValue, uMax = float.MinValue, vMin = float.MaxValue, vMax = float.MinValue;
        for (int i = 0; i < u.Length; i++)
        {
            if (u[i] < uMin) uMin = (float)u[i];
            if (u[i] > uMax) uMax = (float)u[i];
            if (v[i] < vMin) vMin = (float)v[i];
            if (v[i] > vMax) vMax = (float)v[i];
        }
        // Pads each side by 0.05. The padded bounds are returned so the
        // sidecars map UV to the image with the same box.
        uMin -= 0.05f; uMax += 0.05f;
        vMin -= 0.05f; vMax += 0.05f;

        // Example: a padded extent of 0.4 by 0.6 at 800 px/m gives a 320 by 480 image, and never
        // less than 1 by 1.
        int width = Math.Max(1, (int)Math.Ceiling((uMax - uMin) * pixelsPerMeter));
        int height = Math.Max(1, (int)Math.Ceiling((vMax - vMin) * pixelsPerMeter));

        using var img = new Image<Rgba32>(width, height);
        foreach (var tri in triangles)
        {
            float ax = (float)u[tri[0]], ay = (float)v[tri[0]];
            float bx = (float)u[tri[1]], by = (float)v[tri[1]];
            float cx = (float)u[tri[2]], cy = (float)v[tri[2]];
            float minX = Math.Min(ax, Math.Min(bx, cx)), maxX = Math.Max(ax, Math.Max(bx, cx));
            float minY = Math.Min(ay, Math.Min(by, cy)), maxY = Math.Max(ay, Math.Max(by, cy));

            // The triangle's pixel box is widened by one pixel on each side and clamped to the
            // image. Rows are flipped, so row 0 corresponds to vMax.
            int x0 = Math.Max(0, (int)((minX - uMin) * pixelsPerMeter) - 1);
            int x1 = Math.Min(width - 1, (int)((maxX - uMin) * pixelsPerMeter) + 1);
            int y0 = Math.Max(0, (int)((vMax - maxY) * pixelsPerMeter) - 1);
            int y1 = Math.Min(height - 1, (int)((vMax - minY) * pixelsPerMeter) + 1);

            for (int py = y0; py <= y1; py++)
            {
                for (int px = x0; px <= x1; px++)
                {
                    // Tests are made at pixel centres, converted back into UV units.
                    float cu = uMin + (px + 0.5f) / pixelsPerMeter;
                    float cv = vMax - (py + 0.5f) / pixelsPerMeter;
                    float d1 = Cross2(ax, ay, bx, by, cu, cv);
                    float d2 = Cross2(bx, by, cx, cy, cu, cv);
                    float d3 = Cross2(cx, cy, ax, ay, cu, cv);
                    // A centre is inside when the three edge values never have opposite signs, so
                    // triangles of either winding are filled and edge points count as inside.
                    bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
                    bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
                    if (hasNeg && hasPos) continue;

                    // Parity comes from absolute UV, so tiles line up with the UV origin rather
                    // than the image corner. Example: cu 0.07 and cv 0.12 with a 0.05 tile give 1
                    // + 2 = 3, which is odd, so the pixel is white.
                    int checker = (int)Math.Floor(cu / checkerTileM) + (int)Math.Floor(cv / checkerTileM);
                    img[px, py] = (checker & 1) == 0 ? darkColor : new Rgba32(0xFF, 0xFF, 0xFF, 0xFF);
                }
            }
        }

        // Without an explicit directory, the file goes under app data in uv_textures, and the
        // directory is created if needed.
        string dir = outputDirectory ?? Path.Combine(FileSystem.AppDataDirectory, "uv_textures");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, baseName + ".png");
        // File.Create replaces any earlier PNG with the same base name.
        await using (var fs = File.Create(path))
            await img.SaveAsync(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        return (path, uMin, uMax, vMin, vMax);
    }

    /// <summary>市松テクスチャを貼るだけの最小のマテリアルXMLを書き出し、そのパスを返す。</summary>
    private static string WriteCheckerMaterialXml(string baseName, string texturePngPath)
    {
        // The material always goes to app data uv_textures, whatever directory the texture was
        // written to.
        string dir = Path.Combine(FileSystem.AppDataDirectory, "uv_textures");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, baseName + ".xml");
        // The texture path is inserted into the name attribute exactly as given. Culling is
        // disabled so both faces of the cloth show the checker.
        string xml =
            "<material>\n" +
            "    <technique name=\"Techniques/DiffUnlit.xml\" />\n" +
            $"    <texture unit=\"diffuse\" name=\"{texturePngPath}\" />\n" +
            "    <cull value=\"none\" />\n" +
            "</material>\n";
        File.WriteAllText(path, xml);
        return path;
    }
}
