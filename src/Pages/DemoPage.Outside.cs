/*
 * The members of the Create screen that only other pages and checks read: the Home checks' switch
 * that keeps AR from starting, the asset hub's waiter and probes for the 3D asset view, the
 * clothing page's probes of the tailor screen (worn garments and their fabrics), and the list of
 * views the page shortens on purpose, which ChromeCheck leaves out of its clipping count.
 */
using System.Text.Json.Nodes;
using NorroRia.Rbfx;
using NorroRia.Pattern.Fabric;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // ---- 外の確かめが読む口（HomePage・AssetHubPage・ClothingDesignPage・ChromeCheck から）----

    /// <summary>確かめの間は AR を始めない（Home の確かめが立てる）。</summary>
    internal static bool NoArForCheck;

    /// <summary>着ている服の一つ（確かめ用）。</summary>
    internal sealed record GarmentForCheck(string Type);

    /// <summary>着ている服の種類と、場面を作った素材・柄（無地の木綿なら null）。</summary>
    internal sealed record FabricRecipe(string TypeId, FabricChoice? Fabric);

    /// <summary>3D で見るの形のままか。</summary>
    internal bool AssetViewOn => _assetView != null;

    /// <summary>見ている素材（または試着）の像を、回さずに正方の JPEG で撮る。見ていなければ null。</summary>
    internal async Task<byte[]?> AssetStillForCheckAsync(int size)
    {
        if (_assetView == null && _tailor == null) return null;
        // The spin is held for this one still and put back as it was afterwards.
        var keep = _assetStillNoSpin;
        _assetStillNoSpin = true;
        try { return await CaptureSquareAsync(size, _clock); }
        finally { _assetStillNoSpin = keep; }
    }

    /// <summary>仕立ての画面の欄（衣装の組と服の色・素材・柄の箱）がつながったか。</summary>
    internal bool ControlsConnectedForCheck =>
        _tailor != null && !_tailorPending && _outfitCards != null && _garmentColorBox != null;

    /// <summary>いまの場面で着ている服。</summary>
    internal IReadOnlyList<GarmentForCheck> GarmentsForCheck =>
        (_garments ?? Array.Empty<string>()).Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => new GarmentForCheck(g)).ToList();

    /// <summary>着ている服ごとの、場面を作った素材と柄。</summary>
    internal IReadOnlyList<FabricRecipe> FabricRecipes() =>
        (_garments ?? Array.Empty<string>()).Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => new FabricRecipe(g, FabricFor(g, _primaryFabrics))).ToList();

    /// <summary>最初の服の素材と柄の JSON（画像の柄なら "image" に画像の名）。無地の木綿なら null。</summary>
    internal JsonObject? AppearanceForCheck() => FabricRecipes().FirstOrDefault()?.Fabric?.ToJson();

    /// <summary>場面の網に当たっている柄（服 ID と柄の鍵）。</summary>
    internal string ScenePatternForCheck() =>
        _scene == null ? "" : string.Join("・", _scene.LiveFabricKeys.Select(k => $"{k.Item1} {k.Item2 ?? "-"}"));

    /// <summary>わざと末尾や途中を切っている字（ChromeCheck が欠けと数えないもの）。</summary>
    internal IEnumerable<View> DesignedTruncation =>
        this.GetVisualTreeDescendants().OfType<View>().Where(v =>
            (v is Label l ? l.LineBreakMode : v is Button b ? b.LineBreakMode : LineBreakMode.WordWrap)
                is LineBreakMode.TailTruncation or LineBreakMode.MiddleTruncation or LineBreakMode.HeadTruncation);
}
