/*
 * The makeup page's body and face plumbing: rebuilding the body with the chosen face, its shape,
 * depth and skin tone; reading the face geometry back from the 3D model; putting a texture on the
 * face; scheduling the debounced preview; and the brush paint step, which turns a screen point into
 * a ray, finds where it meets the face and paints the stroke layer's mask there. The light tab is
 * built here too, from LightPanel and LightSliderRow. Stroke buffers are copied before a compose
 * runs off the UI thread, and each stroke start keeps at most MaxUndo earlier buffers for undo.
 */
using System.Diagnostics;
using System.Numerics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class MakeupPage
{
    /// <summary>見本の絵を作り直すまでの待ち（続けて替えたら最後の 1 回だけ作る）。</summary>
    private const int PreviewDelayMs = 150;

    /// <summary>
    /// 見本の絵（縮めた顔に合成）を少し待ってから作って貼る。待つ間に次の変更が来たら前の分は捨てる。
    /// </summary>
    private void SchedulePreview()
    {
        // Nothing is on the head until the body is prepared, and the bare face stays shown until
        // the user goes back to the makeup, which composes it again; the setting is still kept.
        if (!_prepared || _bareFace) return;
        _previewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _previewCts = cts;

        async Task RunAsync()
        {
            try { await Task.Delay(PreviewDelayMs, cts.Token); }
            catch (OperationCanceledException) { return; }
            await ComposeAndApplyAsync(true, cts.Token);
        }
        _ = RunAsync();
    }

    /// <summary>
    /// 顔のジオメトリに絵を貼る。<paramref name="apply"/> なら体のジオメトリにも頂点色の材質を当て直す
    /// （体を作り直した後）。貼れたら true。
    /// </summary>
    private bool ApplyFaceTexture(string texturePath, bool apply)
    {
        if (_faceGeometryIndex < 0 || !RbfxSceneUtilities.IsHandleValid(_bodyAnimatedModelHandle))
        {
            SetStatus("顔のジオメトリが無いので絵を貼れない。", false);
            return false;
        }
        string error;
        if (apply && !FaceOnBody.ApplyBodyVertexColor(_bodyAnimatedModelHandle, _faceGeometryIndex,
                MakeupTextures.WorkDirectory(), null, out error))
        {
            SetStatus(error, false);
            return false;
        }
        // The face material picks up the gloss sidecar beside the texture, if there is one.
        if (!FaceOnBody.ApplyFaceTexture(_bodyAnimatedModelHandle, _faceGeometryIndex, texturePath, false, out error))
        {
            SetStatus(error, false);
            return false;
        }
        _lastAppliedFaceTexture = texturePath;
        return true;
    }

    /// <summary>
    /// メイクを重ねる元の顔の絵。既定は陰影を平坦化した絵で、作れなければ取り込んだままの絵。
    /// </summary>
    private async Task<string> FaceTexturePathAsync(FaceDataStore.FaceData face)
    {
        if (!_useAlbedo) return face.BaseTexturePath;
        try
        {
            var (path, _) = await MakeupTextures.EnsureAlbedoAsync(face, await EnsureRegionTableAsync());
            _lastAlbedoNote = null;
            return path;
        }
        catch (Exception ex)
        {
            _lastAlbedoNote = ex.Message;
            SetStatus("陰影の平坦化に失敗したので元の絵を使う: " + ex.Message, false);
            return face.BaseTexturePath;
        }
    }

    /// <summary>
    /// 顔のジオメトリの頂点・UV・添字を 3D から読んで持つ（体を作り直すまで使い回す）。
    /// </summary>
    private bool EnsureFaceGeometry()
    {
        if (_faceGeometryIndex < 0 || !RbfxSceneUtilities.IsHandleValid(_bodyAnimatedModelHandle))
        {
            SetStatus("顔のジオメトリが見つからないので、メイクを載せられない。", false);
            return false;
        }
        if (_faceVertices != null && _faceUvs != null && _faceIndices != null) return true;

        if (RbfxBridge.AnimatedModelGetGeometryDataHandle(_bodyAnimatedModelHandle, (uint)_faceGeometryIndex, out var data) != RbfxApiResult.Ok)
        {
            SetStatus($"顔のジオメトリ#{_faceGeometryIndex}を読めない: {RbfxBridge.GetLastError()}", false);
            return false;
        }
        try
        {
            RbfxBridge.GeometryDataGetVertexPositions(data, out var positions);
            RbfxBridge.GeometryDataGetUVs(data, 0, out var uvs);
            RbfxBridge.GeometryDataGetIndices(data, out var indices);
            // Every vertex needs its UV, or a painted point could not be placed on the texture.
            if (positions.Count == 0 || uvs.Count != positions.Count || indices.Count < 3)
            {
                SetStatus($"顔のジオメトリが足りない（頂点 {positions.Count}・UV {uvs.Count}・添字 {indices.Count}）。", false);
                return false;
            }
            _faceVertices = positions;
            _faceUvs = uvs;
            _faceIndices = indices;
            return true;
        }
        finally
        {
            RbfxBridge.GeometryDataRelease(data);
        }
    }

    /// <summary>
    /// 体のモデルのジオメトリごとの頂点数。読めないジオメトリは 0。
    /// </summary>
    private int[] GeometryVertexCounts()
    {
        if (!RbfxSceneUtilities.IsHandleValid(_bodyAnimatedModelHandle)
            || RbfxBridge.AnimatedModelGetGeometryCount(_bodyAnimatedModelHandle, out var geometryCount) != RbfxApiResult.Ok)
            return [];
        var counts = new int[geometryCount];
        for (uint i = 0; i < geometryCount; i++)
        {
            if (RbfxBridge.AnimatedModelGetGeometryDataHandle(_bodyAnimatedModelHandle, i, out var data) != RbfxApiResult.Ok)
                continue;
            try
            {
                if (RbfxBridge.GeometryDataGetInfo(data, out var info) == RbfxApiResult.Ok)
                    counts[i] = (int)info.VertexCount;
            }
            finally
            {
                RbfxBridge.GeometryDataRelease(data);
            }
        }
        return counts;
    }

    /// <summary>
    /// 体にも当てる層（有効で「体にも」）だけを並べた鍵。これが変わったら体の色を作り直す。
    /// </summary>
    private static string BodyToneKey(MakeupSetting setting)
    {
        var onBody = setting.Layers.Where(l => l.Enabled && l.ApplyToBody).ToArray();
        return onBody.Length == 0 ? "" : MakeupSettingIo.ToJson(setting with { Name = "", SettingId = "", Layers = onBody });
    }

    /// <summary>
    /// 選んだ顔（形・深さ）と体にも当てるメイクの色で体のシードを書き、体を読み直して顔に絵を貼る。
    /// <paramref name="full"/> ならフル解像度のメイクを、でなければ素顔の絵を貼る。
    /// </summary>
    private async Task<bool> RebuildBodyAsync(bool full)
    {
        using var hostWork = HostWork();
        if (_faces.Count == 0)
        {
            // Without a face there is nothing to colour the body from, so only the body is loaded.
            bool loaded = await LoadBodyAsync(null);
            _bodyToneKey = BodyToneKey(_setting);
            return loaded;
        }
        _bodyBusy++;
        try
        {
            var sw = Stopwatch.StartNew();
            var pattern = BodyMeshLoader.Patterns[_bodyIndex];
            var face = _faces[_faceIndex];
            // The setting and strokes are taken now, so edits made while the body builds belong to
            // the next rebuild.
            var setting = _setting;
            var strokes = SnapshotStrokes();
            var table = await EnsureRegionTableAsync();
            string facePath = await FaceTexturePathAsync(face);
            await BodyAssetInstaller.EnsureInstalledAsync(pattern.BodyId);

            // The seed is written beside, not into, the folder LoadBodyAsync copies it to for the
            // conversion; the seeds of earlier rebuilds are dropped.
            string work = Path.Combine(FileSystem.CacheDirectory, "makeup_face");
            Directory.CreateDirectory(work);
            foreach (string old in Directory.EnumerateFiles(work))
            {
                try { File.Delete(old); } catch { }
            }
            string seedPath = Path.Combine(work, $"{pattern.BodyId}_makeup_{DateTime.UtcNow.Ticks}.rbfxseed.json");
            var options = new FaceShapeReplacer.Options(DepthScale: DepthScales[_depthIndex]);
            SetStatus($"顔を載せた体を作っている（{pattern.BodyId} × {face.DisplayName}）…", true);
            using var basis = await MakeupTextures.LoadResizedAsync(facePath);
            // A null tone means no layer goes on the body, and the seed takes the face's own colour.
            using var tone = await Task.Run(() => MakeupTextures.ComposeBodyToneSource(basis, setting, strokes, table));
            var written = await FaceOnBody.WriteSeedAsync(pattern.JsonPath, face, seedPath, _useFaceShape, options, default, tone);

            // The new body has new face geometry, so the cached copy is read again.
            _faceVertices = null;
            _faceUvs = null;
            _faceIndices = null;
            if (!await LoadBodyAsync(written.SeedPath)) return false;
            _loadedFaceShape = written.FaceShape?.Summary ?? "固定";
            _bodyToneKey = BodyToneKey(setting);

            string texture = full ? await EnsureFullCompositeAsync(face, setting, CancellationToken.None) : facePath;
            bool ok = ApplyFaceTexture(MakeupTextures.CopyForRbfx(texture), apply: true);
            if (ok)
                SetStatus($"体を作り直した（{(tone == null ? "体の色合いなし" : "体にも色合い")}・深さ {DepthScales[_depthIndex]:0.0}・{_loadedFaceShape}）{sw.Elapsed.TotalSeconds:0.0} 秒"
                          + (full && _lastCompositeNote != null ? "／" + _lastCompositeNote : ""), true);
            return ok;
        }
        catch (Exception ex)
        {
            SetStatus("体を作り直せない: " + ex.Message, false);
            return false;
        }
        finally
        {
            _bodyBusy--;
        }
    }

    /// <summary>
    /// 体のモデルの表情（モーフ）の名前を読み直し、どれも 0 に戻す。メイクは素の表情の顔で見る。
    /// </summary>
    private void RebuildExpressionSliders()
    {
        _morphNames = RbfxSceneUtilities.IsHandleValid(_bodyAnimatedModelHandle)
            ? FaceMorphWeights.Names(_bodyAnimatedModelHandle)
            : [];
        _suppressSliderEvents = true;
        try
        {
            foreach (string name in _morphNames)
                FaceMorphWeights.Set(_bodyAnimatedModelHandle, _morphNames, name, 0f);
        }
        finally
        {
            _suppressSliderEvents = false;
        }
        Console.WriteLine($"[MakeupPage] 表情 {_morphNames.Count} 個を素の顔に戻した");
    }

    /// <summary>合成に渡す筆の蓄えの写し（合成の間も筆で描けるように）。</summary>
    private Dictionary<string, byte[]> SnapshotStrokes() =>
        _strokes.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone(), StringComparer.Ordinal);

    /// <summary>描く前の蓄えを取り消し用に積む。MaxUndo を超えたら古いものから捨てる。</summary>
    private void PushStrokeUndo(string layerId, byte[] stored)
    {
        _strokeUndo.Add((layerId, (byte[])stored.Clone()));
        if (_strokeUndo.Count > MaxUndo)
            _strokeUndo.RemoveAt(0);
    }

    /// <summary>選んでいる層を置き換えて見本を作り直す。</summary>
    private void ReplaceLayer(MakeupLayer layer)
    {
        if (_layerIndex >= _setting.Layers.Count) return;
        var layers = _setting.Layers.ToArray();
        layers[_layerIndex] = layer;
        _setting = _setting with { Layers = layers };
        SchedulePreview();
    }

    /// <summary>層の呼び名：部位の名前、手描きの層は何枚目か。</summary>
    private string LayerLabel(MakeupLayer layer)
    {
        if (layer.Type == "stroke")
        {
            int n = _setting.Layers.Where(l => l.Type == "stroke").ToList().FindIndex(l => l.Id == layer.Id);
            return Str.Makeup_BrushLayerName(n + 1);
        }
        PartDef? part = BaseParts.Concat(EyeParts).Concat(BrowParts).Concat(CheekParts).Concat(LipParts)
            .FirstOrDefault(p => p.Type == layer.Type);
        return part?.Name() ?? layer.Type;
    }

    /// <summary>
    /// 筆の 1 歩。画面の点から光線を出して顔に当て、当たった所を中心に選んでいる手描きの層へ塗る
    /// （消すときは消す）。前の点から離れていれば間も塗る。
    /// </summary>
    private void PaintStep(Point p)
    {
        if (_layerIndex >= _setting.Layers.Count || _setting.Layers[_layerIndex].Type != "stroke") return;
        if (!EnsureFaceGeometry()) return;
        double w = Body3DSurface.Width, h = Body3DSurface.Height;
        if (w <= 0 || h <= 0 || !RbfxSceneUtilities.IsHandleValid(MainCameraNodeHandle)) return;

        var layer = _setting.Layers[_layerIndex];
        if (!_strokes.TryGetValue(layer.Id, out var mask))
            _strokes[layer.Id] = mask = new byte[BrushMaskSize * BrushMaskSize];

        // The body's world transform takes the ray into the model's own space, where the face
        // geometry's positions are.
        RbfxBridge.NodeGetWorldPosition(_bodyNodeHandle, out var bodyPos);
        RbfxBridge.NodeGetWorldRotation(_bodyNodeHandle, out var bodyRot);
        RbfxBridge.NodeGetWorldScale(_bodyNodeHandle, out var bodyScale);
        var inverse = Quaternion.Inverse(new Quaternion(bodyRot.X, bodyRot.Y, bodyRot.Z, bodyRot.W));
        var scale = new Vector3(bodyScale.X == 0 ? 1 : bodyScale.X, bodyScale.Y == 0 ? 1 : bodyScale.Y, bodyScale.Z == 0 ? 1 : bodyScale.Z);

        var positions = _faceVertices!.Select(v => new Vector3(v.X, v.Y, v.Z)).ToList();
        var uvs = _faceUvs!.Select(t => new Vector2(t.X, t.Y)).ToList();
        var indices = _faceIndices!.Select(i => (int)i).ToList();

        // Dabs are spaced about 4 points apart on screen, so a fast drag still leaves a line.
        var from = _lastPaintPoint ?? p;
        double gap = Math.Sqrt((p.X - from.X) * (p.X - from.X) + (p.Y - from.Y) * (p.Y - from.Y));
        int steps = Math.Clamp((int)Math.Ceiling(gap / 4), 1, 32);
        int painted = 0;
        for (int s = 1; s <= steps; s++)
        {
            double t = (double)s / steps;
            var at = new Point(from.X + (p.X - from.X) * t, from.Y + (p.Y - from.Y) * t);
            if (RbfxBridge.CameraScreenToWorldRay(MainCameraNodeHandle, (float)at.X, (float)at.Y, (uint)Math.Ceiling(w), (uint)Math.Ceiling(h),
                    out var origin, out var direction) != RbfxApiResult.Ok)
                continue;
            var o = Vector3.Transform(new Vector3(origin.X - bodyPos.X, origin.Y - bodyPos.Y, origin.Z - bodyPos.Z), inverse) / scale;
            var d = Vector3.Transform(new Vector3(direction.X, direction.Y, direction.Z), inverse) / scale;
            if (NearestHit(o, d, positions, indices) is not Vector3 hit) continue;
            painted += FaceBrush.Paint(mask, BrushMaskSize, BrushMaskSize, positions, uvs, indices, hit,
                _brushRadiusCm, erase: _eraseMode).PaintedTexels;
        }
        _lastPaintPoint = p;
        if (painted > 0)
            ReplaceLayer(layer with { StrokeHash = MakeupSettingIo.ComputeStrokeHash(mask) });
    }

    /// <summary>光線がいちばん手前で当たる三角形の点（Möller–Trumbore）。当たらなければ null。</summary>
    private static Vector3? NearestHit(Vector3 origin, Vector3 direction, List<Vector3> positions, List<int> indices)
    {
        float best = float.MaxValue;
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            if (indices[i] >= positions.Count || indices[i + 1] >= positions.Count || indices[i + 2] >= positions.Count) continue;
            var a = positions[indices[i]];
            var e1 = positions[indices[i + 1]] - a;
            var e2 = positions[indices[i + 2]] - a;
            var pv = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, pv);
            // Faces are drawn from both sides, so either winding counts as a hit.
            if (MathF.Abs(det) < 1e-9f) continue;
            float inv = 1f / det;
            var tv = origin - a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) continue;
            var qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(direction, qv) * inv;
            if (v < 0f || u + v > 1f) continue;
            float dist = Vector3.Dot(e2, qv) * inv;
            if (dist > 0f && dist < best) best = dist;
        }
        return best < float.MaxValue ? origin + direction * best : null;
    }

    /// <summary>照明のタブ：明るさ・高さ・左右・色温度と「元に戻す」。</summary>
    private View BuildLightTab()
    {
        var box = new VerticalStackLayout { Spacing = 8 };
        box.Add(new Label { Text = Str.Makeup_LightNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        var (brightRow, bright, bText) = LightSliderRow(Str.Makeup_LightBrightness, LightBrightnessMin, LightBrightnessMax,
            "makeup_light_brightness", Str.Makeup_LightDim, Str.Makeup_LightBright);
        var (heightRow, height, hText) = LightSliderRow(Str.Makeup_LightHeight, LightHeightMinDeg, LightHeightMaxDeg,
            "makeup_light_height", Str.Makeup_LightFromBelow, Str.Makeup_LightFromAbove);
        var (sideRow, side, sText) = LightSliderRow(Str.Makeup_LightSide, -LightSideMaxDeg, LightSideMaxDeg,
            "makeup_light_side", Str.Makeup_LightFromLeft, Str.Makeup_LightFromRight);
        var (kelvinRow, kelvin, kText) = LightSliderRow(Str.Makeup_LightKelvin, LightKelvinMin, LightKelvinMax,
            "makeup_light_kelvin", Str.Makeup_LightWarm, Str.Makeup_LightCool);
        var reset = new Button
        {
            Text = Str.Makeup_LightReset, FontSize = 13, MinimumHeightRequest = 44, Padding = new Thickness(12, 4),
            HorizontalOptions = LayoutOptions.Start, AutomationId = "makeup_light_reset",
        };
        box.Add(brightRow);
        box.Add(heightRow);
        box.Add(sideRow);
        box.Add(kelvinRow);
        box.Add(reset);

        var panel = new LightPanel
        {
            page = this, bright = bright, height = height, side = side, kelvin = kelvin,
            bText = bText, hText = hText, sText = sText, kText = kText, reset = reset,
        };
        bright.ValueChanged += panel.OnBrightnessChanged;
        height.ValueChanged += panel.OnHeightChanged;
        side.ValueChanged += panel.OnSideChanged;
        kelvin.ValueChanged += panel.OnKelvinChanged;
        reset.Clicked += panel.OnResetClicked;
        LightBrightnessSlider = bright;
        LightHeightSlider = height;
        LightSideSlider = side;
        LightKelvinSlider = kelvin;
        LightResetButton = reset;
        _lightRefresh = panel.Refresh;
        panel.Refresh();
        return box;
    }

    /// <summary>照明の確かめ（EVSALIA_AUTORUN=makeup-light）。確かめを入れて組んだ時だけ動く。</summary>
    private async Task RunMakeupLightCheckAsync()
    {
#if EVSALIA_CHECK
        await MakeupLightCheckAsync(this);
#else
        await Task.CompletedTask;
        CLog("[MakeupLight] NG この組み立てには照明の確かめが無い（EVSALIA_CHECK を定めて組む）");
#endif
    }
}
