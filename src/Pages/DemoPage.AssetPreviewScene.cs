/*
 * Builds a short check-only preview scene as JSON for one catalog asset and writes it to the
 * preview scene file. It also polls the renderer's frame counter until enough frames have ticked.
 * RenderAssetPreviewAsync picks the set, lights, overrides and camera by asset kind. It places one
 * actor, a1, who plays the asset's motion or idle. The scene is serialized only at the end, so
 * edits made after nodes are attached still reach the file. WaitForFirstDrawAsync reads
 * TickedFrames and LastTickMs from the host page and logs the frame count, elapsed time and
 * slowest tick seen.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using static NorroRia.Studio.AssetCatalog;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
	/// <summary>Writes a short check-only preview scene for one catalog asset, using the first sample
	/// actor's appearance (or a default body when there are no samples).</summary>
	protected override async Task RenderAssetPreviewAsync(Asset asset, DemoMode? mode = null, IReadOnlyList<string>? arguments = null)
	{
		// Deep-cloning the first sample's appearance lets the sit branch below change garments
		// without altering the stored sample.
		var samples = await ActorStore.SamplesAsync();
		var appearance = samples.Count > 0 ? (System.Text.Json.Nodes.JsonObject)samples[0].Appearance.DeepClone()
			: new System.Text.Json.Nodes.JsonObject { ["body"] = "h165_slender" };
		var motionId = asset.Kind == "motion" ? asset.Id : "idle";
		var scene = new System.Text.Json.Nodes.JsonObject {
			["schema"] = "atoi-scene-2",
			["check_only"] = true,
			["length_s"] = asset.Kind == "motion" && asset.Tags.Contains("sit") ? 4.0 : 600.0
		};
		switch(asset.Kind)
		{
			case "set":
				scene["set"] = new System.Text.Json.Nodes.JsonObject { ["id"] = asset.Id };
				break;
			case "light":
				scene["set"] = new System.Text.Json.Nodes.JsonObject { ["id"] = "room_plain" };
				scene["lights"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["at"] = 0, ["preset"] = asset.Id });
				break;
			case "prop":
				scene["set"] = new System.Text.Json.Nodes.JsonObject { ["id"] = "room_plain" };
				scene["set_overrides"] = PropPreviewOverrides(asset);
				break;
			// A motion without the sit tag fails this guard and falls through to the default
			// studio_white set.
			case "motion" when asset.Tags.Contains("sit"):
				scene["set"] = new System.Text.Json.Nodes.JsonObject { ["id"] = "room_plain" };
				scene["lights"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["at"] = 0, ["preset"] = "bright_studio" });
				if(asset.Id == "pose_sit_desk_l")
					scene["set_overrides"] = new System.Text.Json.Nodes.JsonObject {
						["props"] = new System.Text.Json.Nodes.JsonObject {
							["desk"] = new System.Text.Json.Nodes.JsonObject { ["at_m"] = new System.Text.Json.Nodes.JsonArray(1.0, 0.12) }
						}
					};
				break;
			default:
				scene["set"] = new System.Text.Json.Nodes.JsonObject { ["id"] = "studio_white" };
				scene["lights"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["at"] = 0, ["preset"] = "bright_studio" });
				break;
		}
		var actor = new System.Text.Json.Nodes.JsonObject {
			["id"] = "a1",
			["appearance"] = appearance,
			["garment_motion"] = "light",
			["tracks"] = new System.Text.Json.Nodes.JsonObject {
				["full_body"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject {
					["motion"] = motionId,
					["at"] = 0.0,
					["repeat"] = "until_next"
				})
			}
		};
		scene["actors"] = new System.Text.Json.Nodes.JsonArray(actor);
		// appearance is already attached to the actor, so these edits still reach the file, which
		// is written only at the end.
		if(asset.Kind == "motion" && asset.Tags.Contains("sit"))
		{
			((System.Text.Json.Nodes.JsonObject)scene["actors"]![0]!)["place"] = new System.Text.Json.Nodes.JsonObject { ["sit"] = "chair/seat" };
			appearance["garments"] = new System.Text.Json.Nodes.JsonArray("tshirt", "skirt");
			appearance.Remove("garment_colors");
			appearance.Remove("garment_fabrics");
		}
		// Props are shown from asset_view; other kinds frame actor a1, whose id must match the
		// actor built above.
		scene["camera"] = new System.Text.Json.Nodes.JsonArray(
			asset.Kind == "prop"
				? new System.Text.Json.Nodes.JsonObject { ["at"] = 0.0, ["view"] = "asset_view" }
				: new System.Text.Json.Nodes.JsonObject { ["at"] = 0.0, ["frame"] = "full_body", ["actor"] = "a1" });
		var path = SceneFilePath(AssetPreviewSceneId);
		// The folder is created first, since writing into a missing directory throws.
		System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		await File.WriteAllTextAsync(path, scene.ToJsonString(SceneWriteOptions) + "\n");
	}

	/// <summary>Waits until the renderer has ticked the given number of frames (giving up after 20 s,
	/// or after 2 s without any draw) and logs how long that took.</summary>
	protected override async Task WaitForFirstDrawAsync(int frames)
	{
		// Setting ATOI_FIRST_DRAW_WAIT to 0 skips both the wait and the log.
		if(Environment.GetEnvironmentVariable("ATOI_FIRST_DRAW_WAIT") == "0") return;
		var ticks = TickedFrames;
		var sw = Stopwatch.StartNew();
		double worstTickMs = 0;
		long observedTicks = ticks;
		// Counts are relative to the start: with ticks at 100 and frames at 3, the loop ends once
		// TickedFrames reaches 103, or after 20 s.
		while(TickedFrames - ticks < frames && sw.ElapsedMilliseconds < 20000)
		{
			if(TickedFrames == ticks && sw.ElapsedMilliseconds > 2000) break; // no draw yet
			// Polling every 15 ms means LastTickMs is read once per poll, so a slower tick between
			// polls can be missed.
			await Task.Delay(15);
			if(TickedFrames != observedTicks)
			{
				observedTicks = TickedFrames;
				worstTickMs = Math.Max(worstTickMs, RbfxHostPage.LastTickMs);
			}
		}
		// Invariant culture keeps the number format fixed; the worst tick is rounded to whole
		// milliseconds.
		Log(string.Create(CultureInfo.InvariantCulture, $"[Scene] 演者の最初の描画を待った：{TickedFrames - ticks} コマ・{sw.ElapsedMilliseconds} ms・いちばん長い Tick {worstTickMs:0} ms"));
	}
}
