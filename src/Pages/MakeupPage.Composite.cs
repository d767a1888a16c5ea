/*
 * Builds a makeup preview on a face texture and puts it on the 3D head, and frames the camera on
 * the head bone. ComposeAndApplyAsync is the main path. It checks geometry and faces, loads the
 * region table once, and either composes a cached downscaled copy of the face on the thread pool
 * or asks MakeupTextures for a full-resolution composite. Either way it saves a PNG and hands its
 * path to ApplyFaceTexture. Cached state is shared across calls: the preview base keyed by FaceId,
 * the region table, and the last composite note. The static tables at the end hold part
 * definitions, swatches, camera distances and adjustable depth items.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class MakeupPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// Builds the page in code: a black BoxView inside a grid with no padding or spacing becomes
    /// the whole page content.
    /// </summary>
    private void InitializeComponent()
    {
        Title = NorroRia.Localization.Str.Shell_Makeup;
        Body3DSurface = new BoxView { BackgroundColor = Colors.Black };
        RootGrid = new Grid
        {
            Padding = new Thickness(0),
            RowSpacing = 0,
            ColumnSpacing = 0,
        };
        RootGrid.Children.Add(Body3DSurface);
        Content = RootGrid;
    }

    private static string _shots = "";

    private void FrameCameraOnHead()
    {
        // Returns silently when the head bone handle is invalid or its world position can't be
        // read, so the camera stays where it was.
        if (!RbfxSceneUtilities.IsHandleValid(_headBoneNodeHandle) ||
            RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var headWorld) !=
            RbfxApiResult.Ok)
        {
            return;
        }

        // _cameraIndex must stay within 0–2 because CameraDistances has three entries.
        var distance = CameraDistances[_cameraIndex];
        if (RbfxSceneUtilities.IsHandleValid(MainCameraNodeHandle))
        {
            // The clip planes scale with distance, so 45 gives near 0.45 and far 9000 with a 40°
            // field of view.
            RbfxBridge.CameraSetPerspective(
                MainCameraNodeHandle,
                40f,
                distance * 0.01f,
                distance * 200f);
        }

        // The orbit target is set even when the camera handle is invalid, and it resets azimuth
        // and elevation to zero.
        SetOrbitTarget(new RbfxVector3(headWorld.X, headWorld.Y, headWorld.Z), distance, 0f, 0f);
    }

    /// <summary>
    /// Thin forwarder to OrbitCamera with zoom defaulting to 1.
    /// </summary>
    private void Orbit(float az, float el, float zoom = 1f) => OrbitCamera(az, el, zoom);

    /// <summary>
    /// Cancellation only ends the work quietly, and any other exception becomes a failure status.
    /// Preview mode returns from inside the preview branch, so only the non-preview path reaches
    /// the full-resolution code.
    /// </summary>
    private async Task ComposeAndApplyAsync(bool preview, CancellationToken ct)
    {
        // The HostWork scope is held until the method returns on every path.
        using var hostWork = HostWork();

        if (!EnsureFaceGeometry()) return;
        // Reloads faces once if none are cached, then gives up with a status message if there are
        // still none.
        if (_faces.Count == 0) ReloadFaces(null);
        if (_faces.Count == 0)
        {
            SetStatus("顔データが無い。メイクは顔テクスチャーの上に重ねるので、先に顔データを作る・受信する。", false);
            return;
        }
        var face = _faces[_faceIndex];
        // The setting is captured before any await, so edits made while composing don't change
        // what this run produces.
        var setting = _setting;
        try {

            var table = await EnsureRegionTableAsync();
            var startedAt = DateTime.UtcNow;
            if (preview)
            {
                var t0 = Stopwatch.GetTimestamp();
                using var basis = (await EnsurePreviewBaseAsync(face)).Clone();
                var t1 = Stopwatch.GetTimestamp();
                var strokes = SnapshotStrokes();
                // Composing runs on the thread pool. The token only stops it from starting; a
                // compose already running completes and is checked afterwards.
                var result = await Task.Run(() => MakeupComposer.Compose(basis, table, setting, strokes), ct);
                using var specular = result.Specular;
                using (result.Composite)
                {
                    var t2 = Stopwatch.GetTimestamp();
                    // Checked after composing and again before applying, so a cancelled run never
                    // replaces the texture on the head.
                    if (ct.IsCancellationRequested) { result.Specular?.Dispose(); return; }
                    var dir = MakeupTextures.WorkDirectory();
                    var path = Path.Combine(dir, $"preview_{DateTime.UtcNow.Ticks}.png");
                    await result.Composite.SaveAsync(path, PreviewPngEncoder, ct);
                    // The specular data is written beside the PNG and then disposed; the composite
                    // itself is disposed by the enclosing using.
                    GlossSidecar.Write(path, result.Specular, result.SpecularPower);
                    result.Specular?.Dispose();
                    var t3 = Stopwatch.GetTimestamp();
                    // Runs after the save, so the new preview counts among the three newest that
                    // are kept.
                    PruneOldPreviews();
                    var t4 = Stopwatch.GetTimestamp();
                    if (ct.IsCancellationRequested) return;
                    var materialToRenderer = ApplyFaceTexture(path, apply: false);
                    // The preview counter and last path change only when ApplyFaceTexture reports
                    // success.
                    if (materialToRenderer) { _previewCount++; _lastPreviewPath = path; }
                    var t5 = Stopwatch.GetTimestamp();
                    // The timing breakdown splits t0–t5 into resize, compose, PNG, cleanup and
                    // rbfx, plus per-layer mask, blur and pixel totals. The layer label falls back
                    // to a dash when _layerIndex is past the end of the layer list.
                    if (materialToRenderer)
                        SetStatus($"プレビュー {PreviewSize}²／合計{Ms(t0, t5)}ms" +
                                  $"（縮小{Ms(t0, t1)} 合成{Ms(t1, t2)} PNG{Ms(t2, t3)} 掃除{Ms(t3, t4)} rbfx{Ms(t4, t5)}）" +
                                  $"／合成の内訳 マスク{result.Layers.Sum(l => l.MaskMs)} ぼかし{result.Layers.Sum(l => l.BlurMs)} 画素{result.Layers.Sum(l => l.ApplyMs)}／{setting.Name}・{(_layerIndex < _setting.Layers.Count ? LayerLabel(_setting.Layers[_layerIndex]) : "—")}", true);
                    return;
                }
            }

            var fullPath = await EnsureFullCompositeAsync(face, setting, ct);
            // The full composite goes through CopyForRbfx before it is applied.
            if (ApplyFaceTexture(MakeupTextures.CopyForRbfx(fullPath), apply: false))
            {
                var note = $"メイク「{setting.Name}」をフル解像度で貼った" +
                       $"（{(DateTime.UtcNow - startedAt).TotalSeconds:F1}秒、顔＝{face.DisplayName}）";
                // _lastCompositeNote was just set by EnsureFullCompositeAsync, so it describes
                // this run.
                var extra = _lastCompositeNote;
                SetStatus(note + (extra != null ? "／" + extra : "") + "。", true);
            }
        } catch (OperationCanceledException) {
        } catch (Exception e) { SetStatus("メイクの合成に失敗: " + e.Message, false); }
    }

    /// <summary>
    /// 「作る」の経路。フル解像度で合成し、出力先のパスを返す。
    /// </summary>
    private async Task<string> EnsureFullCompositeAsync(
        FaceDataStore.FaceData face, MakeupSetting setting, CancellationToken ct)
    {
        // Times only the face-texture fetch. The note text from MakeupTextures is appended after
        // it.
        var t0 = Stopwatch.GetTimestamp();
        var path = await FaceTexturePathAsync(face);
        var t1 = Stopwatch.GetTimestamp();  // 絵の取得（用意）
        var (outPath, note) = await MakeupTextures.EnsureFullCompositeAsync(
            face, path, setting, SnapshotStrokes(), await EnsureRegionTableAsync(), ct);
        _lastCompositeNote = $"絵の用意{MsBetween(t0, t1)} {note}";
        return outPath;
    }

    private async Task<FaceRegionTable> EnsureRegionTableAsync()
    {
        // Loads the table on first use and returns the cached instance from then on.
        return _regionTable ?? (_regionTable = await MakeupTextures.LoadRegionTableAsync());
    }

    /// <summary>プレビュー用に縮小した顔テクスチャー。同じ顔なら使い回す</summary>
    private async Task<SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>> EnsurePreviewBaseAsync(
        FaceDataStore.FaceData face)
    {
        // The cache is reused only for the same FaceId under ordinal comparison; otherwise the old
        // image is disposed and a new one is built.
        if (_previewBase != null && string.Equals(_previewBaseFaceId, face.FaceId, StringComparison.Ordinal))
            return _previewBase;
        _previewBase?.Dispose();
        _previewBase = null;
        using var source = await SixLabors.ImageSharp.Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgba32>(
            await FaceTexturePathAsync(face));
        // Resized to a PreviewSize square regardless of the source aspect ratio.
        _previewBase = source.Clone(ctx => ctx.Resize(PreviewSize, PreviewSize));
        _previewBaseFaceId = face.FaceId;
        return _previewBase;
    }

    private static void PruneOldPreviews()
    {
        var dir = AppStoragePaths.MakeupCache;
        if (!Directory.Exists(dir)) return;
        // Each pattern is pruned on its own, so a preview PNG and its sidecar files are kept or
        // deleted independently.
        foreach (var pattern in new[]
        {
            "preview_*.png", "preview_*.material.xml", "preview_*_spec.json",
            "composite_unsaved_*.png", "composite_unsaved_*_spec.json",
        })
        {
            // Keeps the three files with the newest write time per pattern and deletes the rest.
            foreach (var path in Directory.EnumerateFiles(dir, pattern)
                         .OrderByDescending(File.GetLastWriteTimeUtc)
                         .Skip(3))
            {
                // Delete failures, such as a file still in use, are ignored, and the file is tried
                // again on the next prune.
                try { File.Delete(path); } catch { }
            }
        }
    }

    private static readonly SixLabors.ImageSharp.Formats.Png.PngEncoder PreviewPngEncoder
        = MakeupTextures.UncompressedPng;

    /// <summary>
    /// The angle whose tangent is 50/225, about 12.53°.
    /// </summary>
    internal static readonly float LightDefaultHeightDeg =
        MathF.Atan(50f / 225f) * 180f / MathF.PI;

    /// <summary>
    /// 1 / cos(12.53°) is about 1.024.
    /// </summary>
    private static readonly float LightDistanceScale =
        1f / MathF.Cos(LightDefaultHeightDeg * MathF.PI / 180f);

    private static readonly HashSet<string> _sampleIds = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, (string, string)> _sampleInfo = new(StringComparer.Ordinal);

    /// <summary>
    /// Every PartDef id in these groups also appears in LayerOrder.
    /// </summary>
    private static readonly MakeupPage.PartDef[] BaseParts = new MakeupPage.PartDef[]{
        new MakeupPage.PartDef("overallTone", () => NorroRia.Localization.Str.Makeup_PartTone, false, false, 0),
    };

    // 目の周りグループ
    private static readonly MakeupPage.PartDef[] EyeParts = new MakeupPage.PartDef[]
    {
        new MakeupPage.PartDef("eyeshadow", () => NorroRia.Localization.Str.Makeup_PartEyeshadow, true, true, 100),
        new MakeupPage.PartDef("eyeliner", () => NorroRia.Localization.Str.Makeup_PartEyeliner, true, true, 15),
        new MakeupPage.PartDef("underEye", () => NorroRia.Localization.Str.Makeup_PartUnderEye, true, true, 20),
        new MakeupPage.PartDef("glitter", () => NorroRia.Localization.Str.Makeup_PartGlitter, true, false, 0),
    };

    // 眉グループ
    private static readonly MakeupPage.PartDef[] BrowParts = new MakeupPage.PartDef[]
    {
        new MakeupPage.PartDef("eyebrow", () => NorroRia.Localization.Str.Makeup_PartBrow, true, true, 30)
    };

    // ほほグループ
    private static readonly MakeupPage.PartDef[] CheekParts = new MakeupPage.PartDef[]
    {
        new MakeupPage.PartDef("blush", () => NorroRia.Localization.Str.Makeup_PartBlush, true, true, 140)
    };

    // くちグループ
    private static readonly MakeupPage.PartDef[] LipParts = new MakeupPage.PartDef[]
    {
        new MakeupPage.PartDef("lipstick", () => NorroRia.Localization.Str.Makeup_PartLipstick, true, true, 40),
        new MakeupPage.PartDef("gloss", () => NorroRia.Localization.Str.Makeup_PartGloss, false, true, 40)
    };

    // レイヤの重ね順
    private static readonly string[] LayerOrder =
        { "overallTone", "eyeshadow", "eyeliner", "eyebrow", "blush", "underEye", "lipstick", "gloss", "glitter", "stroke" };

    private static readonly float[] LightHeights = { 10f, -8f, 0f, 20f, 30f };

    /// <summary>
    /// Each entry pairs a label with a getter and a setter. The setter returns a modified copy
    /// through with and never changes the value passed in.
    /// </summary>
    private static readonly (string name, Func<FaceShapeReplacer.DepthAdjust, float> get, Func<FaceShapeReplacer.DepthAdjust, float, FaceShapeReplacer.DepthAdjust> set)[] AdjustItems =
    {
        ("鼻先", a => a.NoseTipMm, (a, v) => a with { NoseTipMm = v }),
        ("鼻根", a => a.NoseBridgeMm, (a, v) => a with { NoseBridgeMm = v }),
        ("小鼻", a => a.NoseSideMm, (a, v) => a with { NoseSideMm = v }),
        ("額", a => a.ForeheadMm, (a, v) => a with { ForeheadMm = v }),
        ("眉", a => a.BrowMm, (a, v) => a with { BrowMm = v }),
        ("頬", a => a.CheekMm, (a, v) => a with { CheekMm = v }),
        ("頬のくぼみ", a => a.CheekHollowMm, (a, v) => a with { CheekHollowMm = v }),
        ("唇", a => a.LipsMm, (a, v) => a with { LipsMm = v }),
        ("あご", a => a.ChinMm, (a, v) => a with { ChinMm = v }),
    };

    // 部位ごとのスウォッチ色
    private static readonly Dictionary<string, string[]> Swatches = new(StringComparer.Ordinal)
    {
        ["lipstick"] = new[] { "#B0304A", "#D1657A", "#8E2F3F", "#C98A7A", "#C94E68", "#E06C5A", "#A3475C", "#7A2A3A" },
        ["blush"] = new[] { "#E88A8A", "#F0A9A0", "#D97070", "#E0A0B8", "#F28F99", "#F2B38F", "#D98FA8", "#C97F6E" },
        ["eyeshadow"] = new[] { "#9A6B8C", "#8C7B6B", "#6B7B9A", "#A88C6B", "#B97891", "#C9A27E", "#7E8C6B", "#5C4A5E" },
        ["eyebrow"] = new[] { "#4A3528", "#5C4636", "#3A2A20", "#6E5641", "#6B4036", "#2A2220", "#8A6A50", "#5A5048" },
        ["eyeliner"] = new[] { "#4B2E32", "#1E1A1A", "#3A2A20", "#5C3A2A", "#2A3550", "#6B3A4A", "#4A4A4A", "#7A4A30" },
        ["underEye"] = new[] { "#F6D8D3", "#F2E2D2", "#F8D0D8", "#EED8C4", "#E8C8C8", "#F4E8E0", "#F0C8B8", "#E0D0E0" },
        ["glitter"] = new[] { "#FFF6E8", "#FFFFFF", "#FFE0EC", "#E8F0FF", "#FFE8C0", "#F0E0FF", "#D8F0E8", "#FFD8D0" },
        ["stroke"] = new[] { "#B0304A", "#E88A8A", "#9A6B8C", "#4A3528", "#1E1A1A", "#F6D8D3", "#6B7B9A", "#C9A27E" },
    };

    private static readonly float[] DepthScales = { 1.0f, 0.9f, 0.8f, 0.7f };

    // カメラ距離3段（近い・標準・引き）
    private static readonly float[] CameraDistances = { 45f, 90f, 150f };

    /// <summary>
    /// Clamps to 1000–40000 K, divides by 100, and applies separate curves per channel on either
    /// side of t = 66. The result is 0–255 per channel, not 0–1. For 6500 K, t = 65 gives R 255, G
    /// ≈ 254.1 and B ≈ 250.0.
    /// </summary>
    internal static (float R, float G, float B) BlackbodyRgb(float kelvin)
    {
        double t = Math.Clamp(kelvin, 1000f, 40000f) / 100d;
        double r = t <= 66d ? 255d : 329.698727446 * Math.Pow(t - 60d, -0.1332047592);
        double g = t <= 66d
            ? 99.4708025861 * Math.Log(t) - 161.1195681661
            : 288.1221695283 * Math.Pow(t - 60d, -0.0755148492);
        // Blue is 0 at or below 1900 K and full at or above 6600 K.
        double b = t >= 66d ? 255d : t <= 19d ? 0d : 138.5177312231 * Math.Log(t - 10d) - 305.0447927307;
        return ((float)Math.Clamp(r, 0d, 255d), (float)Math.Clamp(g, 0d, 255d), (float)Math.Clamp(b, 0d, 255d));
    }

    /// <summary>
    /// Integer division truncates to whole milliseconds. At a frequency of 10,000,000, 25,000,000
    /// ticks gives 2500.
    /// </summary>
    internal static long ElapsedMs(long from, long to) => (to - from) * 1000L / Stopwatch.Frequency;

    internal static Vector3[] ReadPositions(JsonObject mesh)
    {
        // A missing "positions" key throws. Trailing values that don't fill a full triple are
        // dropped by the division by 3.
        var values = mesh["positions"]!.AsArray().Select(n => n!.GetValue<float>()).ToArray();
        var positions = new Vector3[values.Length / 3];
        for (int i = 0; i < positions.Length; i++)
            positions[i] = new Vector3(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]);
        return positions;
    }

    internal static Vector2[] ReadUv0(JsonObject mesh)
    {
        // Same layout as ReadPositions but in pairs. An odd trailing value is dropped.
        var values = mesh["uv0"]!.AsArray().Select(n => n!.GetValue<float>()).ToArray();
        var uvs = new Vector2[values.Length / 2];
        for (int i = 0; i < uvs.Length; i++)
            uvs[i] = new Vector2(values[i * 2], values[i * 2 + 1]);
        return uvs;
    }

    /// <summary>
    /// Same arithmetic as ElapsedMs, truncating to whole milliseconds.
    /// </summary>
    internal static long Ms(long from, long to) => (to - from) * 1000L / Stopwatch.Frequency;

    internal static long MsBetween(long from, long to) => (to - from) * 1000L / Stopwatch.Frequency;

    internal partial record struct LightLook(float Brightness, float HeightDeg, float SideDeg, float Kelvin)
    {
        /// <summary>
        /// Full brightness, the default height angle, no side angle, and the white colour
        /// temperature.
        /// </summary>
        public static LightLook Default => new(1f, LightDefaultHeightDeg, 0f, LightKelvinWhite);
    }
}
