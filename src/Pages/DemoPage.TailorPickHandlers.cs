/*
 * Keeps a saved look's JSON and the tailoring picker controls in step, in both directions.
 * UpdateTailorPicks reads the look and moves every face, outfit, hair, colour, material and
 * pattern row to match it, rebuilding the per-garment rows only when the garment list changes.
 * Each pick handler writes its change into the look, rebuilds or refreshes the scene, and reports
 * status and elapsed seconds. Most handlers then call MarkTailorDirty, which flags the look as
 * changed and refreshes the pickers. TailorAfterPick copies the page's current body, face, wig and
 * makeup back into the look, and flags it only if the JSON text actually changed.
 */
using NorroRia.Appearance;
using NorroRia.Billing;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

#nullable enable
namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	private void UpdateTailorPicks()
	{
		TailorState tailor = _tailor;
		// Does nothing until the tailor state and all picker controls exist.
		if (tailor == null || _faceCards == null || _outfitCards == null || _hairColorRow == null || _garmentColorBox == null)
		{
			return;
		}
		// A changed look shows a trailing full-width asterisk after its name.
		TopSceneName.Text = tailor.Name + ((!tailor.Dirty) ? "" : " ＊");
		List<FaceDataStore.FaceData> faces = (from f in FaceDataStore.List()
			orderby f.CapturedAt descending
			select f).ToList();
		_faceCards.SetItems((from f in faces
			select new PickItem(f.FaceId, FaceLabel(f), FaceThumb(f))).ToList());
		// A missing face or the value "latest" selects the face that FaceDataStore.Latest picks
		// from the newest-first list.
		_faceCards.Select(((JsonNode)tailor.Look)["face"]?.GetValue<string>() switch
		{
			string s when s != "latest" => s, 
			_ => FaceDataStore.Latest(faces)?.FaceId, 
		});
		string bodyId = ((JsonNode)tailor.Look)["body"]?.GetValue<string>() ?? BodyMeshLoader.Patterns[_bodyIndex].BodyId;
		// A body with no known outfits gets an empty list, so no outfit card is selected.
		List<string> available = ((_outfitsByBody == null || !_outfitsByBody.TryGetValue(bodyId, out var value)) ? new List<string>() : value);
		string key = OutfitKey(tailor.Look);
		_outfitCards.SetItems(available.Select((string s) => new PickItem(s, OutfitName(s), ThumbOf("outfit_" + s))).ToList());
		_outfitCards.Select(available.Contains(key) ? key : null);
		if (_wearNote != null)
		{
			((VisualElement)_wearNote).IsVisible = key.Length > 0 && !available.Contains(key);
			_wearNote.Text = Str.Tailor_OutfitNotForBody(OutfitName(key), BodyName(bodyId));
		}
		JsonArray? hairColor = ((JsonNode)tailor.Look)["hair_color"] as JsonArray;
		// A stored colour matches a swatch only if it has three numbers, each within 0.01 of the
		// swatch. For example, [0.30, 0.20, 0.105] matches a swatch of (0.30, 0.20, 0.10). If
		// nothing matches, the default tuple's null Id is selected.
		_hairColorRow.Select((hairColor == null) ? "none" : HairSwatches.FirstOrDefault(((string Id, Func<string> Name, float[]? Rgb) s) => s.Rgb != null && hairColor.Count == 3 && Enumerable.Range(0, 3).All((int i) => Math.Abs(s.Rgb[i] - TailorNum(hairColor[i])) < 0.01)).Item1);
		List<string> rows = RowOrder(Garments(tailor.Look));
		// Rows are rebuilt only when the row count or order of garment ids differs, which keeps
		// the existing controls between picks.
		if (_garmentColorBox.Children.Count != rows.Count || !_garmentColorBox.Children.OfType<VerticalStackLayout>().Select((VerticalStackLayout r) => ((Element)r).ClassId).SequenceEqual(rows))
		{
			((ICollection<IView>)((Layout)_garmentColorBox).Children).Clear();
			foreach (string g in rows)
			{
				VerticalStackLayout row = new VerticalStackLayout
				{
					Spacing = 4.0,
					ClassId = g
				};
				SwatchRow colorRow = new SwatchRow
				{
					Title = Str.Tailor_GarmentColor(RowName(g, rows)),
					ClassId = g
				};
				colorRow.SetItems(GarmentSwatches.Select(((string Id, Func<string> Name, string Hex) s) => new PickItem(s.Id, s.Name(), s.Hex)).ToList());
				string gid = g;
				// Each handler captures its own garment id, so a pick changes only that garment's
				// colour.
				colorRow.Picked += delegate(string id)
				{
					RunPick(() => TailorPickGarmentColorAsync(gid, id));
				};
				((ICollection<IView>)((Layout)row).Children).Add((IView)colorRow);
				if (HasFabricRows(g))
				{
					CardRow materialRow = new CardRow
					{
						Title = Str.Tailor_GarmentMaterial(RowName(g, rows)),
						ClassId = "mat:" + g
					};
					materialRow.Picked += delegate(string id)
					{
						RunPick(() => TailorPickFabricAsync(gid, id, null));
					};
					CardRow patternRow = new CardRow
					{
						Title = Str.Tailor_GarmentPattern(RowName(g, rows)),
						ClassId = "pat:" + g
					};
					patternRow.Picked += delegate(string id)
					{
						// The pattern card is first offered to the user-image handler, and the
						// fabric pattern is applied only when that handler declines it.
						if (!TailorPickUserImageCard(gid, id))
						{
							RunPick(() => TailorPickFabricAsync(gid, null, id));
						}
					};
					((ICollection<IView>)((Layout)row).Children).Add((IView)materialRow);
					((ICollection<IView>)((Layout)row).Children).Add((IView)patternRow);
					((ICollection<IView>)((Layout)row).Children).Add((IView)BuildImageAdjust(gid, RowName(g, rows)));
				}
				((ICollection<IView>)((Layout)_garmentColorBox).Children).Add((IView)row);
			}
		}
		foreach (VerticalStackLayout item in _garmentColorBox.Children.OfType<VerticalStackLayout>())
		{
			// A missing garment_colors map, or a non-string entry, gives a null hex, and the
			// colour row then shows "none".
			JsonValue? colorValue = (((JsonNode)tailor.Look)["garment_colors"] as JsonObject)?[item.ClassId] as JsonValue;
			string? hex = (colorValue != null && colorValue.TryGetValue<string>(out string? colorHex)) ? colorHex : null;
			foreach (SwatchRow item2 in item.Children.OfType<SwatchRow>())
			{
				item2.Select((hex == null) ? "none" : GarmentSwatches.FirstOrDefault(((string Id, Func<string> Name, string Hex) x) => string.Equals(x.Hex, hex, StringComparison.OrdinalIgnoreCase)).Item1);
			}
			FabricChoice? fabricChoice = FabricOfLook(tailor.Look, item.ClassId);
			foreach (CardRow item3 in item.Children.OfType<CardRow>())
			{
				bool isFabric = item3.ClassId.StartsWith("mat:", StringComparison.Ordinal);
				// With no chosen colour, the fabric previews use the baked garment colour,
				// converted to sRGB hex.
				StartFabricFill(item3, isFabric, hex ?? FabricCatalog.ToHex(DressTextures.ToSrgb(BakedColor(item.ClassId))));
				// The material row falls back to "cotton" when the look names no material.
				item3.Select(isFabric ? (fabricChoice?.Material ?? "cotton") : PatternCardId(fabricChoice));
			}
			// The image-adjust blocks are found by the "img:" prefix on their ClassId.
			foreach (VerticalStackLayout item4 in item.Children.OfType<VerticalStackLayout>().Where((VerticalStackLayout v) => ((Element)v).ClassId.StartsWith("img:", StringComparison.Ordinal)))
			{
				UpdateImageAdjust(item4, fabricChoice);
			}
		}
		ItemCards.SelectMany(ItemIds(tailor.Look));
		UpdateHairRows(tailor.Look);
	}

	/// <summary>
	/// Returns the node as a double, trying double, then float, then int. Anything else gives NaN,
	/// and NaN makes the hair-swatch tolerance test fail.
	/// </summary>
	private static double TailorNum(JsonNode? n)
	{
		JsonValue? jsonValue = n as JsonValue;
		if (jsonValue == null || (!jsonValue.TryGetValue<double>(out double value) && (!jsonValue.TryGetValue<float>(out float value2) || (value = value2) != value2) && (!jsonValue.TryGetValue<int>(out int value3) || (value = value3) != value3)))
		{
			return double.NaN;
		}
		return value;
	}

	private static string FaceLabel(FaceDataStore.FaceData f)
	{
		// A sample name tied to the face takes priority over the face's own display name.
		return ActorStore.SampleNameOfFace(f.FaceId) ?? f.DisplayName;
	}

	private string? FaceThumb(FaceDataStore.FaceData f)
	{
		// Falls back to the captured front photo, and to null when neither image exists.
		string? thumb = ThumbOf("face_" + f.FaceId);
		if (thumb != null)
		{
			return thumb;
		}
		string front = Path.Combine(f.DirectoryPath, "source", "front.png");
		return File.Exists(front) ? front : null;
	}

	private static bool IsUnderJacket(string g, IReadOnlyCollection<string> set)
	{
		// A t-shirt or polo shirt counts as under-layer only when a jacket is also worn.
		return set.Contains("jacket") && (g == "tshirt" || g == "poloshirt");
	}

	private static List<string> RowOrder(List<string> set)
	{
		// Under-layers move to the end of the list and keep their relative order. For example,
		// [tshirt, jacket, pants] becomes [jacket, pants, tshirt].
		return set.Where((string g) => !IsUnderJacket(g, set)).Concat(set.Where((string g) => IsUnderJacket(g, set))).ToList();
	}

	private static string RowName(string g, IReadOnlyCollection<string> set)
	{
		if (!IsUnderJacket(g, set))
		{
			return GarmentName(g);
		}
		return Str.Tailor_GarmentUnder(GarmentName(g));
	}

	private static List<string> Garments(JsonObject look)
	{
		// Null or empty entries are dropped, and a missing garments array gives an empty list.
		return ((look["garments"] as JsonArray)?.Select((JsonNode? n) => n?.GetValue<string>() ?? "").Where((string s) => s.Length > 0).ToList() ?? new List<string>()) ?? new List<string>();
	}

	private static string OutfitKey(JsonObject look)
	{
		// For example, ["tshirt","pants"] gives "tshirt+pants", and no garments gives "". This is
		// the same form the outfit lists and the '+' splits use.
		return string.Join("+", Garments(look));
	}

	private static List<string> ItemIds(JsonObject look)
	{
		// Null entries are skipped before each item id is read.
		return ((look["items"] as JsonArray)?.Where((JsonNode? n) => n != null).Select((JsonNode? n) => AppearanceItem.IdOf(n)).ToList() ?? new List<string>()) ?? new List<string>();
	}

	private void MarkTailorDirty()
	{
		TailorState tailor = _tailor;
		if (tailor != null)
		{
			tailor.Dirty = true;
			UpdateTailorPicks();
		}
	}

	private void TailorAfterPick()
	{
		TailorState tailor = _tailor;
		if (tailor != null)
		{
			JsonObject look = tailor.Look;
			// The serialized snapshot lets the handler detect a real change, so re-applying
			// identical values does not flag the look.
			string before = ((JsonNode)look).ToJsonString();
			((JsonNode)look)["body"] = BodyMeshLoader.Patterns[_bodyIndex].BodyId;
			if (_faceId != null)
			{
				((JsonNode)look)["face"] = _faceId;
			}
			string? selectedWig = SelectedWig;
			if (selectedWig != null)
			{
				((JsonNode)look)["wig"] = Path.GetFileNameWithoutExtension(selectedWig);
			}
			else
			{
				// Clearing the wig or makeup removes the key, so a look without one stays free of
				// that field.
				look.Remove("wig");
			}
			Storage.MakeupSettingStore.SettingEntry? selectedMakeup = SelectedMakeup;
			if (selectedMakeup != null)
			{
				((JsonNode)look)["makeup"] = selectedMakeup.SettingId;
			}
			else
			{
				look.Remove("makeup");
			}
			if (((JsonNode)look).ToJsonString() != before)
			{
				tailor.Dirty = true;
			}
			UpdateTailorPicks();
		}
	}

	private async Task TailorPickFaceAsync(string faceId)
	{
		TailorState tailor = _tailor;
		if (tailor != null)
		{
			Stopwatch sw = Stopwatch.StartNew();
			((JsonNode)tailor.Look)["face"] = faceId;
			_faceId = faceId;
			// Makeup is reapplied at its current index so the new face shows in the scene.
			var (ok, _, message) = await SwitchMakeupAsync(_makeupIndex, true);
			WriteTailorScene();
			// The look is flagged and the pickers refreshed even when applying failed.
			MarkTailorDirty();
			SetStatus(ok ? Str.Tailor_Applied(Str.Tailor_Face, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(message), ok);
			Log("[Tailor] " + (ok ? "OK" : "NG") + $" 顔 {faceId.Substring(0, Math.Min(8, faceId.Length))} を当てた {sw.Elapsed.TotalSeconds:0.00} 秒（{message}）");
		}
	}

	private async Task TailorPickBodyAsync(string bodyId)
	{
		TailorState tailor = _tailor;
		if (tailor != null)
		{
			Stopwatch sw = Stopwatch.StartNew();
			((JsonNode)tailor.Look)["body"] = bodyId;
			List<string> available = (await OutfitsByBodyAsync()).GetValueOrDefault(bodyId) ?? new List<string>();
			string now = OutfitKey(tailor.Look);
			string? swapped = null;
			// When the current outfit does not fit the new body, the first outfit that fits
			// replaces it. If the body has no outfits at all, the old garments stay.
			if (now.Length > 0 && !available.Contains(now) && available.Count > 0)
			{
				swapped = available[0];
				((JsonNode)tailor.Look)["garments"] = new JsonArray((from g in available[0].Split('+')
					select (JsonNode)g).ToArray());
				PruneGarmentColors(tailor.Look);
			}
			bool applied = await ReopenTailorAsync("体型 " + bodyId);
			MarkTailorDirty();
			// On failure, the message shown is whatever the status label holds after the reopen.
			SetStatus(applied ? (Str.Tailor_Applied(Str.Tailor_Body, sw.Elapsed.TotalSeconds) + ((swapped == null) ? "" : ("／" + Str.Tailor_OutfitSwapped(OutfitName(now), OutfitName(swapped))))) : Str.Tailor_ApplyFailed(StatusLabel.Text), applied);
			Log("[Tailor] " + (applied ? "OK" : "NG") + $" 体型 {bodyId} を当てた {sw.Elapsed.TotalSeconds:0.00} 秒" + ((swapped == null) ? "" : $"（衣服 {now} は着られないので {swapped}）"));
		}
	}

	private async Task TailorPickOutfitAsync(string set)
	{
		TailorState tailor = _tailor;
		// Picking the outfit already worn does nothing.
		if (tailor != null && !(OutfitKey(tailor.Look) == set))
		{
			Stopwatch sw = Stopwatch.StartNew();
			((JsonNode)tailor.Look)["garments"] = new JsonArray((from g in set.Split('+')
				select (JsonNode)g).ToArray());
			// Pruning drops colour and fabric entries for garments that are no longer worn.
			PruneGarmentColors(tailor.Look);
			bool applied = await ReopenTailorAsync("衣服 " + set);
			MarkTailorDirty();
			SetStatus(applied ? Str.Tailor_Applied(Str.Tailor_Outfit, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(StatusLabel.Text), applied);
			Log("[Tailor] " + (applied ? "OK" : "NG") + $" 衣服 {set} を当てた {sw.Elapsed.TotalSeconds:0.00} 秒");
		}
	}

	private static void PruneGarmentColors(JsonObject look)
	{
		HashSet<string> keep = Garments(look).ToHashSet(StringComparer.Ordinal);
		foreach (string key in new string[2] { "garment_colors", "garment_fabrics" })
		{
			if (!(look[key] is JsonObject map))
			{
				continue;
			}
			// The keys to remove are copied into a list first, because removing them while the map
			// is being enumerated would fail.
			foreach (string item in (from kv in (IEnumerable<KeyValuePair<string, JsonNode?>>)map
				select kv.Key into k
				where !keep.Contains(k)
				select k).ToList())
			{
				map.Remove(item);
			}
			// A map left empty is removed from the look entirely.
			if (map.Count == 0)
			{
				look.Remove(key);
			}
		}
	}

	private Task TailorPickHairColorAsync(string id)
	{
		TailorState tailor = _tailor;
		if (tailor == null)
		{
			return Task.CompletedTask;
		}
		// First throws if the id matches no hair swatch.
		var (_, _, rgb) = HairSwatches.First(((string Id, Func<string> Name, float[]? Rgb) s) => s.Id == id);
		(float, float, float)? value = null;
		if (rgb != null)
		{
			((JsonNode)tailor.Look)["hair_color"] = new JsonArray(rgb.Select((float x) => (JsonNode)(double)x).ToArray());
			value = (rgb[0], rgb[1], rgb[2]);
		}
		else
		{
			tailor.Look.Remove("hair_color");
		}
		// The log adds a note when the scene has no wig loaded.
		Log("[Tailor] 髪の色 " + id + ((_scene.WigGlbPath == null) ? "（ヘアなし：次にヘアを付けた時に効く）" : ""));
		return ApplyHairColorAsync(value, id);
	}
}
