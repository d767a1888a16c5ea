/*
 * Builds pattern pieces and drape meshes for garment recipes. Run looks up each pipeline id among
 * components registered by id and calls them in recipe order with one shared PatternBuildContext,
 * so a component can read what an earlier one stored, and the pipeline order is therefore a
 * precondition. The drape path instead picks a builder by recipe id, inserts bust darts for the
 * upper-body recipes, and finally reorients the triangles. The two factory methods fix which
 * component ids a runner can resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 衣服レシピに列挙された型紙部品を、同じ <see cref="PatternBuildContext"/> を
/// 引き継ぎながら順に実行する。
/// </summary>
public sealed class GarmentRecipeRunner
{
    private readonly IReadOnlyDictionary<string, IPatternComponent> _components;

    public GarmentRecipeRunner(IEnumerable<IPatternComponent> components)
    {
        // Ids are matched ordinally, so case matters; two components with the same Id make
        // ToDictionary throw, so each registered set needs unique ids.
        _components = components.ToDictionary(component => component.Id, StringComparer.Ordinal);
    }

    /// <param name="recipe">部品列を定義する衣服レシピ。</param>
    /// <param name="body">採寸T型体型。</param>
    /// <param name="parameters">各部品へ渡すパラメータ。</param>
    /// <returns>連結された全ての型紙パーツと、最初に得た衣服構造物を含む結果。</returns>
    public PatternBuildResult Run(GarmentRecipe recipe, BasicTorsoFile body, ResolvedParameters parameters)
    {
        // One context serves the whole run, so a component that reads a key written by a later or
        // absent component will not find it.
        var context = new PatternBuildContext();
        var pieces = new List<PatternPiece>();
        WeldedGarment? garment = null;
        foreach (string componentId in recipe.Pipeline)
        {
            if (!_components.TryGetValue(componentId, out IPatternComponent? component))
            {
                // An unknown id ends the run, and pieces from components that already ran are
                // discarded with it.
                throw new InvalidOperationException($"型紙部品 '{componentId}' が登録されていません。");
            }

            PatternBuildResult result = component.Build(body, parameters, context);
            // Pieces keep pipeline order, then each component's own order.
            pieces.AddRange(result.Pieces);
            // Only the first non-null garment is kept; later components cannot replace it.
            garment ??= result.Garment;
        }

        return new PatternBuildResult(pieces) { Garment = garment };
    }

    /// <summary>
    /// ドレープ用に身頃のパネルから衣服構造物を作る。袖なしの場合は袖なしの構造物、
    /// それ以外は袖（と指定があれば襟）を付けた構造物を返す。
    /// </summary>
    public WeldedGarment BuildBodyPanelGarmentForDrape(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        Vec3? positiveXSleeveAxis,
        Vec3? negativeXSleeveAxis,
        CollarSpec? collar = null)
    {
        PatternParams p = TShirtPatternParamsAdapter.ToPatternParams(parameters);
        BuiltPanels panels = PanelMeshBuilder.Build(body, p);
        // The sleeveless path uses neither sleeve axis nor the collar.
        if (!p.HasSleeves) return GarmentBuilder.BuildSleeveless(panels, body, p, p.FrontOpeningWidthM);
        return GarmentBuilder.BuildTShirt(panels, body, p,
            positiveXSleeveAxis, negativeXSleeveAxis, collar, p.FrontOpeningWidthM);
    }

    /// <summary>
    /// レシピに応じたドレープ用の衣服構造物を作り、三角形の向きを揃える。
    /// </summary>
    public WeldedGarment BuildForDrape(
        string recipeId,
        BasicTorsoFile body,
        ResolvedParameters parameters,
        Vec3? positiveXSleeveAxis,
        Vec3? negativeXSleeveAxis,
        CollarSpec? collar = null)
    {
        WeldedGarment g = BuildForDrapeCore(
            recipeId, body, parameters, positiveXSleeveAxis, negativeXSleeveAxis, collar);
        // Only the oriented triangle list is stored; the record copy keeps the original Triangles
        // alongside it.
        var (oriented, message) = MeshOrientation.Orient(g.Vertices, g.Triangles);
        return g with { OrientedTriangles = oriented };
    }

    /// <summary>
    /// Skirt and pants return before the switch, so they never get bust darts.
    /// </summary>
    private WeldedGarment BuildForDrapeCore(
        string recipeId,
        BasicTorsoFile body,
        ResolvedParameters parameters,
        Vec3? positiveXSleeveAxis,
        Vec3? negativeXSleeveAxis,
        CollarSpec? collar)
    {
        // スカート系とパンツは上半身のパイプラインを通らない。
        if (recipeId is "skirt") return SkirtDrafting.BuildForDrape(body, parameters);
        if (recipeId is "pants") return PantsDrapePipeline.BuildForDrape(body, parameters);

        // tshirt, dress and frill_dress pass no collar even when one is given, while poloshirt,
        // jacket, vest and cardigan forward it; any other id throws.
        var g = recipeId switch
        {
            "tshirt" => BuildBodyPanelGarmentForDrape(
                body, parameters, positiveXSleeveAxis, negativeXSleeveAxis),
            // ポロシャツは襟を付ける。
            "poloshirt" => BuildBodyPanelGarmentForDrape(
                body, parameters, positiveXSleeveAxis, negativeXSleeveAxis, collar),
            // ドレスは T シャツのパネルをそのまま使う。
            "dress" or "frill_dress" => BuildBodyPanelGarmentForDrape(
                body, parameters, positiveXSleeveAxis, negativeXSleeveAxis),
            "jacket" or "vest" or "cardigan" => BuildBodyPanelGarmentForDrape(
                body, parameters, positiveXSleeveAxis, negativeXSleeveAxis,
                collar),
            _ => throw new InvalidOperationException("ドレープ未対応の衣服レシピです: " + recipeId),
        };

        // バストダーツの線を挿入した構造物を返す。
        DartLineInserter.Result dr = DartLineInserter.Insert(
            g, BustDartSpec.Resolve(parameters), TShirtPatternParamsAdapter.ToPatternParams(parameters));

        return dr.Garment;
    }

    /// <summary>
    /// T シャツの身頃・衿ぐり・袖の部品列を持つランナーを作る。
    /// </summary>
    public static GarmentRecipeRunner CreateTShirtRunner()
    {
        // This runner resolves only front-back-panel, neckline-recut and sleeve, so a recipe that
        // names collar, placket or other ids throws in Run.
        return new GarmentRecipeRunner([
            new TShirtTorsoComponent(),
            new TShirtNecklineComponent(),
            new TShirtSleeveComponent(),
        ]);
    }

    /// <summary>
    /// 既定で登録される全ての型紙部品を持つランナーを作る。
    /// </summary>
    public static GarmentRecipeRunner CreateDefaultRunner()
    {
        // The order here only fixes registration; execution order comes from the recipe pipeline.
        return new GarmentRecipeRunner([
            new TShirtTorsoComponent(),
            new TShirtNecklineComponent(),
            new MeshDerivedPanelComponent(),
            new TShirtSleeveComponent(),
            new PoloCollarComponent(),
            new PoloPlacketComponent(),
            new PoloPocketComponent(),
            new SkirtComponent(),
            new DressSkirtComponent(),
            new PantsComponent(),
        ]);
    }
}
