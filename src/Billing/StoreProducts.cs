/*
 * Builds a fixed catalogue of store products and folds a user's entitlements into a plan. PlanOf
 * looks up each live entitlement with Find and turns it into slot and storage counts. The Read
 * helpers pull strings, dates and flags from a JSON object.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Billing;

public static class StoreProducts
{
	public enum Kind { Creator, Storage, Voice }
	public sealed record Item(string Id, Kind Kind,
		int Slots, int StorageGb, int VoiceChars, string Period);

	/// <summary>
	/// Each family yields dotted monthly and yearly IDs plus one underscore ID with an empty
	/// period, and voice packs have no period at all; k=30 gives voice.30k and voice_30k, both
	/// worth 30000 characters.
	/// </summary>
	private static IEnumerable<Item> Build()
	{
		foreach (var s in new[] { 1, 2, 3, 4 })
		{
			foreach (var f in new[] { "monthly", "yearly" })
				yield return new($"creator.s{s}.{f}", Kind.Creator, s, 0, 0, f);
			yield return new($"creator_s{s}", Kind.Creator, s, 0, 0, "");
		}
		foreach (var i in FeatureTiers.StorageSizesGb)
		{
			foreach (var g in new[] { "monthly", "yearly" })
				yield return new($"storage.{i}gb.{g}", Kind.Storage, 0, i, 0, g);
			yield return new($"storage_{i}gb", Kind.Storage, 0, i, 0, "");
		}
		foreach (var k in new[] { 10, 30, 100 })
		{
			yield return new($"voice.{k}k", Kind.Voice, 0, 0, k * 1000, "");
			yield return new($"voice_{k}k", Kind.Voice, 0, 0, k * 1000, "");
		}
	}

    public static bool StorageOnSale => false;

	// 한 줄이 스토어 한 물건.
    static readonly Item[] Items = Build().ToArray();

	public static IReadOnlyList<Item> All => Items;
	/// <summary>
	/// Underscore IDs are left out because they contain no dot.
	/// </summary>
	public static IEnumerable<string> AppleIds =>
		Items.Where(i => i.Id.Contains('.')).Select(i => i.Id);

	public static Item? Find(string? id) =>
		id is null ? null : Items.FirstOrDefault(i => i.Id == id);

	/// <summary>
	/// Slots and storage each keep the highest live value, not a sum, and until holds the earliest
	/// expiry among counted entitlements; creator.s2.yearly plus a storage entitlement expiring
	/// sooner gives two slots, with until set to the storage expiry.
	/// </summary>
	public static Plan PlanOf(IEnumerable<Entitlement> list, DateTimeOffset now, out DateTimeOffset? until)
	{
		int slots = 0, stor = 0;
		until = null;
		foreach (var e in list)
		{
			// An expiry equal to now already counts as expired.
			if (e.Revoked || e.Upgraded || e.Expires is { } x && x <= now) continue;
			if (Find(e.ProductId) is not { } it) continue;
			if (it.Kind == Kind.Voice) continue;
			if (it.Kind == Kind.Creator) slots = Math.Max(slots, it.Slots);
			else stor = Math.Max(stor, it.StorageGb);
			if (e.Expires is { } t && (until is null || t < until)) until = t;
		}
		// Storage is kept even without creator slots, so the Free tier can still carry storage.
		return slots <= 0 ? new(Tier.Free, 0, stor) : new(Tier.Creator, slots, stor);
	}

	public sealed record Entitlement(string ProductId, string OriginalId,
		DateTimeOffset? Expires, bool Revoked, bool Upgraded, string Jws);

	/// <summary>
	/// Reads the store bridge's entitlement list: an array, or an object whose entitlements field
	/// holds it, of objects with product_id, original_id, expires, revoked, upgraded and jws. An
	/// error field, text that is not JSON, or any other shape gives null and the reason in error;
	/// entries without a product id are skipped.
	/// </summary>
	public static List<Entitlement>? ParseEntitlements(string json, out string error)
	{
		error = "";
		JsonNode? root;
		try { root = JsonNode.Parse(json); }
		catch (System.Text.Json.JsonException e) { error = e.Message; return null; }
		if (root is JsonObject o && o["error"] is JsonValue ev && ev.TryGetValue(out string err)) { error = err; return null; }
		var arr = root as JsonArray ?? (root as JsonObject)?["entitlements"] as JsonArray;
		if (arr is null) { error = "entitlements が無い"; return null; }
		var list = new List<Entitlement>();
		foreach (var n in arr.OfType<JsonObject>())
		{
			var f = new JsonFields { Node = n };
			var id = ReadString("product_id", ref f);
			if (id.Length == 0) continue;
			list.Add(new Entitlement(id, ReadString("original_id", ref f), ReadDate("expires", ref f),
				ReadBool("revoked", ref f), ReadBool("upgraded", ref f), ReadString("jws", ref f)));
		}
		return list;
	}

	static string ReadString(string key, ref JsonFields fields) =>
		fields.Node[key] is JsonValue v && v.TryGetValue(out string s) ? s : "";
	/// <summary>
	/// A missing field reads as an empty string, which fails parsing and gives null.
	/// </summary>
	static DateTimeOffset? ReadDate(string key, ref JsonFields fields) =>
		DateTimeOffset.TryParse(ReadString(key, ref fields), System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var v) ? v : null;
	static bool ReadBool(string key, ref JsonFields fields) =>
		fields.Node[key] is JsonValue v && v.TryGetValue(out bool b) && b;
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	struct JsonFields { public JsonObject Node; }
}
