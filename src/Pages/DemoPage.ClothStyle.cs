/*
 * The tailor's fabric pick: CheckScene gives the assembler of the scene that should be open,
 * FastBakedClothStyleAsync lays a cloth style (ClothStyleBuilder JSON) on it through the live
 * garments without a new bake, MissingAssetsAsync lists the pictures that the look's fabrics name
 * but this device no longer holds, and Fail shapes a failure like the apply's own result.
 */
using System.Diagnostics;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>見つからない部品の名前。文言には「、」でつないで出す。</summary>
    private sealed class MissingList : List<string>
    {
        public override string ToString() => string.Join("、", this);
    }

    /// <summary>その作品が開いていれば、その場の組み立て。開いていなければ null。</summary>
    private SceneAssembler CheckScene(string sceneId) =>
        _openSceneId == sceneId ? _scene : null;

    /// <summary>失敗の結果（待ちは長くない）。</summary>
    private static (bool Ok, string Why, bool LargeWait) Fail(string why) => (false, why, false);

    /// <summary>
    /// 布の様式を焼き直さずに当てる：服ごとの素材と柄を覚え、柄の板を用意し、変わった服の網だけ作り直す。
    /// 作り直しに 1 秒以上かかったら LargeWait。
    /// </summary>
    private async Task<(bool Ok, string Why, bool LargeWait)> FastBakedClothStyleAsync(SceneAssembler scene, string styleJson)
    {
        if (scene == null) return Fail("NG 仕立ての作品が開いていない");
        var sw = Stopwatch.StartNew();
        var style = ClothStyleBuilder.Parse(styleJson);
        _primaryFabrics = style;
        await PrepareFabricTilesAsync(style);
        var (_, why) = scene.SetGarmentFabrics(id => FabricFor(id, style), id => ColorFor(id, _primaryColors));
        return (!why.Contains("NG ", StringComparison.Ordinal), why, sw.Elapsed.TotalSeconds >= 1);
    }

    /// <summary>いまの服の素材が名指す写真の柄のうち、この端末に無いもの。</summary>
    private Task<MissingList> MissingAssetsAsync()
    {
        var fabrics = _primaryFabrics;
        return Task.Run(() =>
        {
            var miss = new MissingList();
            if (fabrics == null) return miss;
            foreach (var f in fabrics.Values)
                if (f.IsImage && UserPatternStore.PathOf(f.Image) == null && !miss.Contains(f.Image)) miss.Add(f.Image);
            return miss;
        });
    }
}

/// <summary>値（無名の型も）を JSON の文字列に。</summary>
internal static class ObjectJson
{
    public static string ToJson(this object value) => System.Text.Json.JsonSerializer.Serialize(value);
}
