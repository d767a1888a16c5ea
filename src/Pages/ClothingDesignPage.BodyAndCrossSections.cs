/*
 * Loads a body mesh into the 3D scene at a chosen height and rebuilds all state that depends on
 * it. It also extracts a basic torso from that body and saves it as a reference asset, and
 * compares body and garment cross-sections. Load writes _bodyNodeHandle, _bodyStaticModelHandle
 * and the pattern and height fields, and clears any torso and cache fields left from the previous
 * body. Extraction needs a loaded body and fills _extractedTorso. The cross-section comparison
 * needs _extractedTorso, a loaded body and a draped cloth's original mesh, so the body must be
 * loaded, then the torso extracted, then the cloth draped before comparing. Cylinders drawn for a
 * comparison are kept in _crossSectionHandles so the next comparison can destroy them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Pattern;
using NorroRia.PageModels;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
namespace NorroRia.Pages;

public partial class ClothingDesignPage : NorroRia.Rbfx.RbfxHostPage, IChromePage
{
    /// <summary>
    /// Resolves the selected body pattern, installs its assets, and converts its JSON to a model
    /// file scaled to targetHeightCm (null keeps the native height). It then swaps the scene node,
    /// rebuilds the modesty cover and resets the per-body caches.
    /// </summary>
    private async Task LoadBodyAsync(float? targetHeightCm, string actorLabel)
    {
        // hostWork lives for the whole method, across every await and early return, and is
        // released on exit.
        using var hostWork = HostWork();
        if (!RbfxInitialized)
        {
            StatusLabel.Text = "3D初期化未完了。数秒待って再度お試しください。";
            return;
        }

        var pattern = BodyMeshLoader.Patterns[_selectedBodyIndex];
        var workDir = Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed");
        await BodyAssetInstaller.EnsureInstalledAsync(pattern.BodyId);
        StatusLabel.Text =
            $"{actorLabel}: 人体メッシュ変換中: {pattern.MeshName}（身長{(targetHeightCm is { } h ? h.ToString() : "native")}cm）…";

        // On failure error carries the reason shown in the status. The old body stays in the scene
        // because nothing has been destroyed yet.
        if (!BodyMeshLoader.TryPrepareMdl(
                pattern.JsonPath, targetHeightCm, workDir,
                out var mdlPath, out var error))
        {
            StatusLabel.Text = "人体読込失敗: " + error;
            return;
        }

        if (ModestyCover.CoverEnabled)
        {
            // クロス面は人体パターンから派生する索引なので、人体切替・身長変更で再生成する。
            await Task.Run(() => ModestyCover.PlanForSeed(pattern.JsonPath, Console.WriteLine));
        }

        // 変換・資産取得の await の間にページを離れていれば、ここから先はシーンへ触れない。
        if (!RbfxInitialized) return;

        // 人体を差し替える時は、古い人体にかぶせた体ピラーと人体ノードを先に外す。
        _modesty?.Destroy(restoreRoot: false);
        _modesty = null;
        // The old node is destroyed and its handle zeroed before creation. If creation below
        // fails, _bodyNodeHandle stays 0 and the visibility toggle then does nothing.
        if (RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
        {
            RbfxBridge.DestroyNode(_bodyNodeHandle);
            _bodyNodeHandle = 0;
        }
        // The node is placed at the origin, and the log callback discards its messages.
        if (!RbfxSceneUtilities.TryCreateStaticModelNode(
                "LscmBodyNode", mdlPath,
                new RbfxVector3(0f, 0f, 0f),
                out var handle,
                out var staticModelHandle,
                _ => { }))
        {
            StatusLabel.Text = "人体読込失敗: モデルノード生成不可";
            return;
        }

        _bodyNodeHandle = handle;
        _bodyStaticModelHandle = staticModelHandle;
        _bodyVisible = true;
        // The cover scale is target height over native height, for example 170 / 160 = 1.0625. It
        // stays 1 when the target is null or not positive, or when the native height is unknown or
        // not positive.
        _modestyScale = 1f;
        if (targetHeightCm is > 0
            && BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath) is { } modestyNativeCm
            && modestyNativeCm > 0)
            _modestyScale = targetHeightCm.Value / modestyNativeCm;
        _modestyPanels = null;
        // The cover reads body visibility through the lambda on each call, so
        // OnToggleBodyClicked's flips reach it without another call.
        _modesty = ModestyCover.ForPage("衣装", handle, _bodyStaticModelHandle, pattern.JsonPath,
            Console.WriteLine, () => _bodyVisible, ModestyCovered, placeImmediately: true, scale: _modestyScale);
        // A torso extracted from the previous body no longer matches this mesh, so it is dropped
        // together with its base empties and the runtime torso.
        _extractedTorso = null;
        _extractedBaseEmpties = null;
        _loadedBodyPattern = pattern;
        _loadedTargetHeightCm = targetHeightCm;
        _runtimeCanonicalTorso = null;
        _viewModel.SetSizeOverrides(await GarmentDefaultsLoader.LoadAsync(pattern.BodyId));
        // The UV and pattern texture caches belonged to the previous body and are cleared, so they
        // are rebuilt for this one.
        _cachedPanelUvParams = null;
        _cachedPanelUvs = null;
        _patternTexturePaths.Clear();
        _patternTextureParams = null;
        _patternTextureBodyId = null;
        FrameCameraOnStaticModel(_bodyStaticModelHandle);
        StatusLabel.Text =
            $"{actorLabel}: 人体メッシュ表示: {pattern.MeshName}（身長{(targetHeightCm is { } h2 ? h2.ToString() : "native")}cm）";
    }

    /// <summary>点pから三角形abcへの最短距離。クリアランス診断（表面検証）用。</summary>
    private static double DistancePointToTriangle(RbfxVector3 pf, RbfxVector3 af, RbfxVector3 bf, RbfxVector3 cf)
    {
        var p = (pf.X, pf.Y, pf.Z);
        var a = (af.X, af.Y, af.Z);
        var b = (bf.X, bf.Y, bf.Z);
        var c = (cf.X, cf.Y, cf.Z);
        var ab = Sub(b, a);
        var ac = Sub(c, a);
        var ap = Sub(p, a);
        double d1 = Dot(ab, ap), d2 = Dot(ac, ap);
        // p lies behind a along both edges, so a itself is nearest.
        if (d1 <= 0 && d2 <= 0) return Distance(p, a);
        var bp = Sub(p, b);
        double d3 = Dot(ab, bp), d4 = Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return Distance(p, b);
        double vc = d1 * d4 - d3 * d2;
        // p projects onto edge ab with parameter t = d1/(d1-d3). For example d1=2 and d3=-2 give
        // t=0.5, the midpoint of ab.
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
            return Distance(p, Add(a, Scale(ab, d1 / (d1 - d3))));
        var cp = Sub(p, c);
        double d5 = Dot(ab, cp), d6 = Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return Distance(p, c);
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
            return Distance(p, Add(a, Scale(ac, d2 / (d2 - d6))));
        double va = d3 * d6 - d5 * d4;
        // Edge bc region: w is the fraction from b toward c where p projects.
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
        {
            double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return Distance(p, Add(b, Scale(Sub(c, b), w)));
        }
        // Interior case: v and w are barycentric weights along ab and ac, taken from the signed
        // sub-areas va, vb and vc.
        double denom = 1.0 / (va + vb + vc);
        double v = vb * denom, w2 = vc * denom;
        return Distance(p, Add(a, Add(Scale(ab, v), Scale(ac, w2))));
    }

    private void OnToggleBodyClicked(object sender, EventArgs e)
    {
        // 大型衣装の胴体ピラー(ModestyCover)は人体の見た目の一部なので本トグルの対象外とする。
        if (!RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
            return;
        // Only the body node is hidden. The modesty cover keeps its own node and learns the new
        // state through the _bodyVisible lambda.
        _bodyVisible = !_bodyVisible;
        RbfxBridge.NodeSetVisible(_bodyNodeHandle, _bodyVisible);
        StatusLabel.Text = _bodyVisible ? "人体メッシュ: 表示" : "人体メッシュ: 非表示（カプセルのみ）";
    }

    private void OnToggleClothClicked(object sender, EventArgs e)
    {
        if (_clothPanels is not { Length: > 0 })
        {
            StatusLabel.Text = "先に「衣服をドレープ」を実行してください。";
            return;
        }
        // Applique patches follow the cloth's visibility, and a null patch array is treated as
        // empty. Panels or patches with invalid handles are skipped, but the flag still flips.
        _clothVisible = !_clothVisible;
        foreach (var panel in _clothPanels)
            if (RbfxSceneUtilities.IsHandleValid(panel.Node))
                RbfxBridge.NodeSetVisible(panel.Node, _clothVisible);
        foreach (var patch in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
            if (RbfxSceneUtilities.IsHandleValid(patch.Node))
                RbfxBridge.NodeSetVisible(patch.Node, _clothVisible);
        StatusLabel.Text = _clothVisible ? "Tシャツメッシュ: 表示" : "Tシャツメッシュ: 非表示";
    }

    private async void OnExtractTorsoClicked(object sender, EventArgs e)
    {
        if (!RbfxInitialized || !RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle))
        {
            StatusLabel.Text = "先に「人体メッシュ読込」を実行してください。";
            return;
        }

        // Vertices come from geometry index 0 of the loaded model. A nonzero return or an empty
        // vertex list counts as failure.
        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(_bodyStaticModelHandle, 0, out var bodyVerts,
                out _, out var bodyIndices, _ => { }) != 0
            || bodyVerts.Count == 0)
        {
            StatusLabel.Text = "基本トルソ抽出失敗: 人体メッシュ頂点取得不可";
            return;
        }

        var pattern = BodyMeshLoader.Patterns[_selectedBodyIndex];
        if (BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath) is not { } nativeHeightCm
            || nativeHeightCm <= 0f)
        {
            StatusLabel.Text = "基本トルソ抽出失敗: 人体のネイティブ身長が不明です";
            return;
        }
        // The save is refused only when the body was loaded at an explicit height that differs
        // from the native one by at least ConvergenceHangingNoProgressCm. A null loaded height
        // (native load) always passes.
        if (_loadedTargetHeightCm is { } loadedHeightCm
            && MathF.Abs(loadedHeightCm - nativeHeightCm) >= ConvergenceHangingNoProgressCm)
        {
            StatusLabel.Text = $"管理者保存はネイティブ身長 {nativeHeightCm:F1}cm でのみ実行できます。人体を読み直してください。";
            return;
        }

        // 基本トルソのランドマーク高さは seed JSON の base_empties から取る。
        Dictionary<string, double[]> baseEmpties;
        try
        {
            // base_empties must be an object whose every property is an array of numbers. A
            // missing property, a bad value or an unreadable file throws and is reported here.
            using var doc = JsonDocument.Parse(File.ReadAllText(pattern.JsonPath));
            var empties = doc.RootElement.GetProperty("base_empties");
            baseEmpties = empties.EnumerateObject().ToDictionary(
                p => p.Name,
                p => p.Value.EnumerateArray().Select(v => v.GetDouble()).ToArray());
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "基本トルソ抽出失敗: base_empties読み込み不可 (" + ex.Message + ")";
            return;
        }

        // The female flag comes only from the mesh name containing "Woman", ignoring case.
        var isWoman = pattern.MeshName.Contains("Woman", StringComparison.OrdinalIgnoreCase);
        var bodyVec3 = bodyVerts.Select(v => new Vec3(v.X, v.Y, v.Z)).ToList();

        BasicTorsoExtractor.Result result;
        try
        {
            result = BasicTorsoExtractor.Extract(bodyVec3, bodyIndices, baseEmpties, isWoman);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "基本トルソ抽出失敗: " + ex.Message;
            return;
        }

        // The torso is stored before the save, so a failed save still leaves it available to the
        // cross-section comparison.
        _extractedTorso = result.Torso;
        _extractedBaseEmpties = baseEmpties;

        // 基準資産はネイティブ身長で保存する。
        try
        {
            // The asset is saved at the native height, which the guard above has already checked.
            await CanonicalTorsoLibrary.SaveAsync(
                pattern.BodyId,
                nativeHeightCm,
                BodyMeshLoader.GetArmsFollowTorsoRatio(pattern.JsonPath),
                result.Torso,
                baseEmpties);
            // The runtime torso is cleared only after a successful save.
            _runtimeCanonicalTorso = null;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "基本トルソ抽出失敗: 基準資産を保存できません (" + ex.Message + ")";
            return;
        }

        // Picks the middle cross-section by T. For example, 7 sections sorted by T give index 3,
        // the fourth.
        var mid = _extractedTorso.CrossSections.OrderBy(cs => cs.T)
            .ElementAt(_extractedTorso.CrossSections.Count / 2);
        var midYCm = mid.ZMeters(_extractedTorso.WarpAnchors) * 100.0;
        var landingXY = mid.LoopPtsCm[0];
        // The loop's first point gives X, and its second coordinate becomes scene Z with its sign
        // flipped. The height comes from ZMeters converted to centimetres.
        var landing = new RbfxVector3((float)landingXY[0], (float)midYCm, -(float)landingXY[1]);
        // 検証（人体メッシュ三角形面の実距離）。
        double surfaceDist = double.MaxValue;
        // Brute-force scan of every body triangle, so the cost grows linearly with triangle count.
        // A leftover index count that is not a multiple of 3 is ignored by the integer division.
        var insistedTriCount = bodyIndices.Count / 3;
        for (var ti = 0; ti < insistedTriCount; ti++)
        {
            var bta = bodyVerts[(int)bodyIndices[ti * 3]];
            var btb = bodyVerts[(int)bodyIndices[ti * 3 + 1]];
            var btc = bodyVerts[(int)bodyIndices[ti * 3 + 2]];
            var triRes = DistancePointToTriangle(landing, bta, btb, btc);
            if (triRes < surfaceDist)
                surfaceDist = triRes;
        }
        var surfaceDiag =
            $"表面検証(三角形面との距離): 断面T={mid.T:F3}(高さ{midYCm:F1}cm)の点({landingXY[0]:F2},{landingXY[1]:F2})から最近傍三角形面までの距離={surfaceDist:F4}cm";

        // The saved-asset message, the extractor's diagnostics and the surface check are shown
        // together.
        SetStatus(
            $"基準資産を保存しました: body_id={pattern.BodyId}、native={nativeHeightCm:F1}cm",
            result.DiagnosticsText,
            surfaceDiag
        );
    }

    /// <summary>
    /// Slices the body and the garment's original (pre-drape) mesh at four landmark heights and
    /// draws each loop as thin cylinders: yellow for garment, green for body.
    /// </summary>
    private void OnCompareCrossSectionsClicked(object sender, EventArgs e)
    {
        if (_extractedTorso == null)
        {
            StatusLabel.Text = "先に「基本トルソをC#で生成」を実行してください。";
            return;
        }
        if (_clothOriginalVertices == null || _clothOriginalTriangles == null)
        {
            StatusLabel.Text = "先に「衣服をドレープ」を実行してください（元メッシュの座標が必要）。";
            return;
        }
        if (!RbfxInitialized || !RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle))
        {
            StatusLabel.Text = "先に「人体メッシュ読込」を実行してください。";
            return;
        }

        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(_bodyStaticModelHandle, 0,
                out var verts, out _, out var indices, _ => { }) != 0
            || verts.Count == 0)
        {
            StatusLabel.Text = "断面比較失敗: 人体メッシュ頂点取得不可";
            return;
        }

        // The previous comparison's cylinders are removed first so repeated clicks do not pile up
        // nodes.
        ClearCrossSectionNodes();

        var bodyVec3 = verts.Select(v => new Vec3(v.X, v.Y, v.Z)).ToList();
        var clothVec3 = _clothOriginalVertices.Select(v => new Vec3(v.X, v.Y, v.Z)).ToList();
        // Converts the garment triangles from int triples into a flat uint index list, three
        // entries per triangle, as SliceMeshAtHeight expects.
        var clothIndices = new List<uint>(_clothOriginalTriangles.Length * 3);
        foreach (var tri in _clothOriginalTriangles)
        {
            clothIndices.Add((uint)tri[0]);
            clothIndices.Add((uint)tri[1]);
            clothIndices.Add((uint)tri[2]);
        }

        var yellowMat = CreateSolidMaterial(1f, 1f, 0f);
        var greenMat = CreateSolidMaterial(0f, 1f, 0f);

        var handles = new List<ulong>();
        var anchors = _extractedTorso.WarpAnchors;
        int placed = 0;

        foreach (var name in new[] { "hip", "waist", "underbust", "bust" })
        {
            if (!_extractedTorso.Landmarks.TryGetValue(name, out var lm)) continue;
            // The landmark T is a fraction between ankle and neck. For example ankle 8, neck 148
            // and T 0.5 give y = 78 cm.
            var y = anchors.AnkleYCm + lm.T * (anchors.NeckYCm - anchors.AnkleYCm);

            // Each slice can return several closed loops of (X, Z) points at height y. Every loop
            // is drawn.
            var clothLoops = BasicTorsoExtractor.SliceMeshAtHeight(clothVec3, clothIndices, y);
            var bodyLoops = BasicTorsoExtractor.SliceMeshAtHeight(bodyVec3, indices, y);

            foreach (var loop in clothLoops)
                PlaceLoopAsCylinders(loop, (float)y, yellowMat, handles, ref placed);
            foreach (var loop in bodyLoops)
                PlaceLoopAsCylinders(loop, (float)y, greenMat, handles, ref placed);
        }

        // Handles are stored so ClearCrossSectionNodes can destroy them on the next comparison.
        _crossSectionHandles = handles.ToArray();
        StatusLabel.Text = $"断面比較: {placed}本の円柱を配置（黄=元メッシュ、緑=人体、hip/waist/underbust/bust高さ）";
    }

    /// <summary>
    /// Builds one flat-colored material, used for every cylinder of one color, by loading the
    /// default grey material and changing its technique, color and cull mode. It returns 0 when
    /// loading fails.
    /// </summary>
    private ulong CreateSolidMaterial(float r, float g, float b)
    {
        if (RbfxBridge.MaterialCreateFromPath("CoreData/Materials/DefaultGrey.xml",
                out var material) != 0)
            return 0;
        RbfxBridge.MaterialSetTechnique(material, "Techniques/NoTextureAlpha.xml");
        RbfxBridge.MaterialSetColorRgba(material, r, g, b, 1f);
        RbfxBridge.MaterialSetCullMode(material, 0);
        return material;
    }

    private void PlaceLoopAsCylinders(IReadOnlyList<(double X, double Z)> loop, float y, ulong material,
        List<ulong> handles, ref int placed)
    {
        // The loop is treated as closed: the modulo joins the last point back to the first. placed
        // only grows on success, and it also serves as the node-name suffix.
        if (loop.Count < 2)
            return;
        var pts = loop.Select(p => new RbfxVector3((float)p.X, y, (float)p.Z)).ToArray();
        for (var i = 0; i < pts.Length; i++)
        {
            var from = pts[i];
            var to = pts[(i + 1) % pts.Length];
            var handle = PlaceCylinderBetween(from, to, 0.5f, material, placed);
            if (handle != null)
            {
                handles.Add(handle.Value);
                placed++;
            }
        }
    }

    /// <summary>
    /// The unit cylinder model is scaled so its Y axis spans the segment length, with X and Z set
    /// to the diameter. It is then centred at the midpoint and rotated from +Y onto the segment
    /// direction.
    /// </summary>
    private ulong? PlaceCylinderBetween(RbfxVector3 a, RbfxVector3 b, float diameterCm, ulong material, int seq)
    {
        var dir = new RbfxVector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        var length = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
        // Segments shorter than 1e-6 have no usable direction, so they are skipped and return
        // null.
        if (length < 0.000001)
            return null;

        var mid = new RbfxVector3((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f, (a.Z + b.Z) * 0.5f);
        if (!RbfxSceneUtilities.TryCreateStaticModelNode($"LscmXSec{seq}", "Models/Cylinder.mdl",
                mid, out var nodeHandle, out var smHandle, _ => { }))
            return null;

        RbfxBridge.NodeSetScale(nodeHandle, new RbfxVector3(diameterCm, (float)length, diameterCm));
        var from = new RbfxVector3(0, 1, 0);
        var to = new RbfxVector3((float)(dir.X / length), (float)(dir.Y / length), (float)(dir.Z / length));
        var quat = FromToRotation(from, to);
        RbfxBridge.NodeSetRotation(nodeHandle, quat);

        // When the material handle is not valid, for example the 0 returned by a failed
        // CreateSolidMaterial, the cylinder is tinted white instead.
        if (RbfxSceneUtilities.IsHandleValid(material))
        {
            RbfxBridge.StaticModelSetMaterialHandle(smHandle, material);
        }
        else
        {
            RbfxBridge.StaticModelSetMaterialColor(smHandle, 1f, 1f, 1f, 1f);
        }
        return nodeHandle;
    }

    /// <summary>
    /// Returns the shortest-arc rotation from one unit vector to another, with W first. It
    /// normalises (1 + dot, from × to), which yields the half-angle quaternion. For example, from
    /// +Y to +X gives dot 0 and cross (0,0,-1), so the result is (0.707, 0, 0, -0.707), a -90° turn
    /// about Z.
    /// </summary>
    private static RbfxQuaternion FromToRotation(RbfxVector3 from, RbfxVector3 to)
    {
        var d = from.X * to.X + from.Y * to.Y + from.Z * to.Z;
        if (d > .999999)
            return new RbfxQuaternion(1f, 0f, 0f, 0f);
        // When the vectors point in opposite directions the cross product vanishes. A 180° turn
        // (W=0) is then built about an axis perpendicular to from, using X unless from is nearly
        // along X.
        if (d < -.999999)
        {
            // 真逆方向を向いている場合、直交軸まわりに180°回転する
            var axis = Math.Abs(from.X) < .9
                ? new RbfxVector3(1f, 0f, 0f)
                : new RbfxVector3(0f, 1f, 0f);
            var perpendicular = Cross(from, axis);
            var axisLength = Math.Sqrt(perpendicular.X * perpendicular.X + perpendicular.Y * perpendicular.Y +
                                       perpendicular.Z * perpendicular.Z);
            return new RbfxQuaternion(
                0f,
                (float)(perpendicular.X / axisLength),
                (float)(perpendicular.Y / axisLength),
                (float)(perpendicular.Z / axisLength));
        }
        var crossProduct = Cross(from, to);
        var scalarPart = 1.0 + d;
        var squareRoot = Math.Sqrt(crossProduct.X * crossProduct.X + crossProduct.Y * crossProduct.Y +
                                   crossProduct.Z * crossProduct.Z + scalarPart * scalarPart);
        return new RbfxQuaternion(
            (float)(scalarPart / squareRoot),
            (float)(crossProduct.X / squareRoot),
            (float)(crossProduct.Y / squareRoot),
            (float)(crossProduct.Z / squareRoot));
    }

    private static RbfxVector3 Cross(RbfxVector3 u, RbfxVector3 v)
    {
        return new RbfxVector3(
            u.Y * v.Z - u.Z * v.Y,
            u.Z * v.X - u.X * v.Z,
            u.X * v.Y - u.Y * v.X);
    }

    private void ClearCrossSectionNodes()
    {
        // Invalid handles are skipped, and the array is reset either way so the same nodes are
        // never destroyed twice.
        foreach (var nodeHandle in _crossSectionHandles)
        {
            if (RbfxSceneUtilities.IsHandleValid(nodeHandle)) RbfxBridge.DestroyNode(nodeHandle);
        }
        _crossSectionHandles = Array.Empty<ulong>();
    }

    /// <summary>最終確認用: hip/waist/underbust/bust 高さの X=0 断面で、人体と衣服の前後の当接状況を数値化する。
    /// 正=人体の外側、負=めり込み。</summary>
    private static string BuildFinalClearanceDiagnostic(
        IReadOnlyList<RbfxVector3> bodyVertices, IReadOnlyList<uint> bodyIndices,
        IReadOnlyList<RbfxVector3> garmentVertices, IReadOnlyList<int[]> garmentTriangles,
        BasicTorsoFile torso)
    {
        // Like the comparison, this flattens the garment triangles into a uint index list and
        // finds each landmark height by interpolating T between ankle and neck.
        var garmentIndices = new List<uint>(garmentTriangles.Count * 3);
        foreach (var tri in garmentTriangles)
        {
            garmentIndices.Add((uint)tri[0]);
            garmentIndices.Add((uint)tri[1]);
            garmentIndices.Add((uint)tri[2]);
        }
        var lines = new List<string> { "[最終クリアランス診断: X=0断面、正値=人体の外側]" };
        // A landmark missing from the torso is skipped without a line. A missing front or back
        // intersection on either mesh adds a line that says so.
        foreach (var name in new[] { "hip", "waist", "underbust", "bust" })
        {
            if (!torso.Landmarks.TryGetValue(name, out var lm)) continue;
            var y = torso.WarpAnchors.AnkleYCm + lm.T * (torso.WarpAnchors.NeckYCm - torso.WarpAnchors.AnkleYCm);
            var (bodyFront, bodyBack) = MidlineDepthAtHeight(bodyVertices, bodyIndices, y);
            var (clothFront, clothBack) = MidlineDepthAtHeight(garmentVertices, garmentIndices, y);
            if (bodyFront is null || bodyBack is null || clothFront is null || clothBack is null)
            {
                lines.Add($"{name}: 中心断面の交点を取得できず");
                continue;
            }
            // Front clearance is body front minus garment front, and back clearance is garment
            // back minus body back. For example, body front 10 and garment front 8 give 2.00. The
            // third value is front minus back clearance.
            var f = bodyFront.Value - clothFront.Value;
            var b = clothBack.Value - bodyBack.Value;
            lines.Add($"{name}: 前={f:F2}cm 後={b:F2}cm 差={f - b:F2}cm");
        }
        return string.Join(" / ", lines);
    }

    /// <summary>ドレープ中のボタン頂点のうち最も高いもののワールドY(cm)。取得できなければ null。</summary>
    private double? LapTopWorldY()
    {
        // Returns the highest current Y among the button vertices in the particle buffer. Indices
        // outside the buffer are ignored, and null comes back when there is no buffer, no buttons,
        // or no valid index.
        if (_clothParticleBuffer == null || _drapeButtonVertices.Length == 0)
            return null;
        var top = double.MinValue;
        foreach (var vertex in _drapeButtonVertices)
            if (vertex >= 0 && vertex < _clothParticleBuffer.Length)
                top = Math.Max(top, _clothParticleBuffer[vertex].Y);
        return top == double.MinValue ? (double?)null : top;
    }
}
