/*
 * Two helpers for the self-check. One writes a throwaway scene file with one or two actors dressed
 * from samples and standing idle. The other saves a PNG of a page's content into the shot folder,
 * with a five-second limit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public sealed partial class ActorHubPage
{
    private void WriteCheckScene(string id, int people)
    {
        var actors = new JsonArray();
        // Actors are spaced 0.9 m apart around the middle: one person stands at x 0, two at −0.45
        // and 0.45. Actor i takes its appearance from Samples[2 + i].
        for (var i = 0; i < people; i++)
            actors.Add(new JsonObject
            {
                ["id"] = $"a{i + 1}",
                ["appearance"] = ((JsonNode)Samples[2 + i].Appearance).DeepClone(),
                ["garment_motion"] = "light",
                ["place"] = new JsonObject { ["at_m"] = new JsonArray(i * 0.9 - (people - 1) * 0.45, 0.0), ["yaw_deg"] = 0.0 },
                ["tracks"] = new JsonObject
                {
                    ["full_body"] = new JsonArray(new JsonObject
                        { ["motion"] = "idle", ["at"] = 0.0, ["repeat"] = "until_next" })
                }
            });
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = 10.0,
            ["set"] = new JsonObject { ["id"] = "studio_grey" },
            ["actors"] = actors,
            ["camera"] = new JsonArray(new JsonObject
                { ["at"] = 0.0, ["frame"] = "full_body", ["actor"] = people > 1 ? "all" : "a1" })
        };
        // The file goes to the same scenes/id/scene.json path that the apply check reads back and
        // the cleanup deletes.
        var path = Path.Combine(AppStoragePaths.DataRoot, "scenes", id, "scene.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Relaxed escaping leaves non-ASCII text unescaped in the file.
        File.WriteAllText(path, scene.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
    }

    // 画の撮り逃しを 5 秒で切る。撮影が返らない場合でも確認を進める
    private static async Task Shot(Page page, string dir, string name)
    {
        // After five seconds the shot is skipped, but ShotCore keeps running and may still write
        // the file.
        var t = ShotCore(page, dir, name);
        if (await Task.WhenAny(t, Task.Delay(5000)) != t) Log($"[ActorCheck] {name}：画が 5 秒で撮れない（飛ばす）");
    }

    private static async Task ShotCore(Page page, string dir, string name)
    {
        try
        {
            // Only a ContentPage with content is captured; any other page, or a null capture,
            // writes nothing.
            if (page is ContentPage cp && cp.Content is { } content && await content.CaptureAsync() is { } snap)
            {
                await using var src = await snap.OpenReadAsync();
                await using var dst = File.Create(Path.Combine(dir, name + ".png"));
                await src.CopyToAsync(dst);
            }
        }
        catch (Exception ex)
        {
            Log($"[ActorCheck] {name}：画を撮れない {ex.Message}");
        }
    }
}
