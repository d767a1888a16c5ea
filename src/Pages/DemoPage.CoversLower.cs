/*
 * Which garments cover the lower body. A garment covers it when its recipe builds a skirt or
 * pants part (garments/recipes/{id}.json, modules "skirt" or "pants"); a garment without a recipe
 * does not. The answers are read once per garment id and kept for the whole run, so the outfit
 * list and the dressing steps can ask without waiting.
 */
using System.Collections.Concurrent;
using NorroRia.Pattern;

namespace NorroRia.Pages;

public partial class DemoPage
{
	// 衣服ごとに、下（腰から下）を覆うか。
	private static readonly ConcurrentDictionary<string, bool> s_coversLower = new(StringComparer.Ordinal);

	/// <summary>まだ知らない衣服について、下を覆うかをレシピから読んでおく。</summary>
	private static async Task EnsureLowerCoverKnownAsync(IEnumerable<string> garments)
	{
		foreach (var g in garments)
		{
			if (s_coversLower.ContainsKey(g)) continue;
			bool covers;
			try
			{
				var (recipe, _) = await GarmentRecipeCatalog.LoadByRecipeIdAsync(g);
				covers = recipe.Modules.Any(m => m is "skirt" or "pants");
			}
			catch (Exception ex)
			{
				// レシピの無い服は下を覆わないとみなす
				covers = false;
				Log($"[Wear] {g}：レシピが読めないので下を覆わないとみなす（{ex.Message}）");
			}
			s_coversLower[g] = covers;
		}
	}

	/// <summary>この組のどれかが下を覆うか（EnsureLowerCoverKnownAsync で読んだ分で答える）。</summary>
	private static bool CoversLower(IEnumerable<string> garments) =>
		garments.Any(g => s_coversLower.TryGetValue(g, out var covers) && covers);
}
