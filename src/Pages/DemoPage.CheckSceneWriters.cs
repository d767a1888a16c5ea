#if ANDROID
#pragma warning disable CA1416
#endif
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Rbfx;
using NorroRia.Services;
using NorroRia.Storage;
using CommunityToolkit.Maui.Storage;
using IOFile = System.IO.File;
using MauiGraphics = Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    ///   Writes the canned first12 check scene: the plain room with its props,
    ///   the first sample actor (or the <c>h165_slender</c> body when there is
    ///   none), and a whole-room <c>first12</c> view fitted to the props.
    /// </summary>
    internal static async Task WriteFirstTwelveCheckSceneAsync()
    {
        var actors = await ActorStore.SamplesAsync();
        JsonObject appearance = actors.Count > 0
            ? (JsonObject)actors[0].Appearance.DeepClone()
            : new JsonObject { ["body"] = "h165_slender" };
        var props = new JsonObject
        {
            ["chair"] = null,  // nulls elided below
            ["sofa_1"] = FloorPropJson("sofa", -0.6, 1.45, 0),
            ["frame_painting_1"] = WallPropJson("+z", "frame_painting", -0.6),
            ["bookshelf_1"] = FloorPropJson("bookshelf", 1.6, 1.5, 0),
            ["floor_lamp_1"] = FloorPropJson("floor_lamp", -1.9, 1.5, 0),
            ["wall_clock_1"] = WallPropJson("+x", "wall_clock", 1.0),
            ["plant_large_1"] = FloorPropJson("plant_large", 2, -1.4, 0),
            ["sculpture_abstract_1"] = FloorPropJson("sculpture_abstract", -2, -0.4, 0),
            ["rug_1"] = FloorPropJson("rug", 0.5, -0.75, 90, "small"),
            ["ikebana_1"] = FloorPropJson("ikebana", 2, 0.5, 0),
            ["vase_white_1"] = DeskPropJson("vase_white", -0.40),
            ["plant_small_1"] = DeskPropJson("plant_small", -0.15),
            ["bust_marble_1"] = DeskPropJson("bust_marble", DipHalfSeconds),
            ["vase_blue_1"] = DeskPropJson("vase_blue", 0.40),
        };
        var clean = new JsonArray(props.Where(kv => kv.Value is not null).Select(kv =>
            (JsonNode)JsonValue.Create(kv.Key)!).ToArray());
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = 600,
            ["set"] = new JsonObject { ["id"] = "room_plain" },
            ["set_overrides"] = new JsonObject
            {
                ["props"] = props,
                ["views"] = new JsonObject
                {
                    ["first12"] = new JsonObject
                    {
                        ["display"] = new JsonObject { ["ja"] = "部屋の全体" },
                        ["at_m"] = new JsonArray { 0d, 1.7, -1.9 },
                        ["look"] = "floor",
                        ["look_offset_m"] = new JsonArray { 0d, 0.8, 0.5 },
                        ["fit"] = "full_body",
                        ["fit_props"] = clean,
                    },
                },
            },
            ["actors"] = new JsonArray(new JsonObject
            {
                ["id"] = "a1",
                ["appearance"] = appearance,
                ["garment_motion"] = "light",
                ["place"] = new JsonObject { ["at_m"] = new JsonArray { -0.5, -1.3 }, ["yaw_deg"] = 0 },
                ["tracks"] = new JsonObject
                {
                    ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0d, ["repeat"] = "until_next" }),
                },
            }),
            ["camera"] = new JsonArray(new JsonObject { ["at"] = 0d, ["view"] = "first12" }),
        };
        var path = SceneFilePath(FirstTwelveSceneForCheck);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await IOFile.WriteAllTextAsync(path, scene.ToJsonString(SceneWriteOptions) + "\n");
    }

    /// <summary>
    ///   Writes the set-build check scene for <paramref name="setId" />: the
    ///   first sample actor (or the <c>h165_slender</c> body when there is
    ///   none) standing near the front corner of the set's room, framed by the
    ///   set's first view, else a full_body frame on the actor.
    /// </summary>
    async Task WriteSetBuildSceneAsync(string setId)
    {
        var actors = await ActorStore.SamplesAsync();
        JsonObject appearance = actors.Count > 0
            ? (JsonObject)actors[0].Appearance.DeepClone()
            : new JsonObject { ["body"] = "h165_slender" };
        var def = _setCatalog.DefinitionOf(setId);
        // Room sets: stand inside the room, padded in from its -x/-z corner.
        double atX = 0, atZ = 0;
        if (def?["background"] is JsonObject background
            && background["kind"]?.GetValue<string>() == "room"
            && background["size_m"] is JsonArray size && size.Count == 2)
        {
            atX = -(size[0]!.GetValue<double>() / 2 - 0.5);
            atZ = -(size[1]!.GetValue<double>() / 2 - 0.5);
        }
        string? firstView = (def?["views"] as JsonObject)?.Select(kv => kv.Key).FirstOrDefault();
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = 600d,
            ["set"] = new JsonObject { ["id"] = setId },
            ["actors"] = new JsonArray(new JsonObject
            {
                ["id"] = "a1",
                ["appearance"] = appearance,
                ["garment_motion"] = "light",
                ["place"] = new JsonObject { ["at_m"] = new JsonArray { Math.Round(atX, 2), Math.Round(atZ, 2) }, ["yaw_deg"] = 0 },
                ["tracks"] = new JsonObject
                {
                    ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0d, ["repeat"] = "until_next" }),
                },
            }),
            ["camera"] = firstView == null
                ? new JsonArray(new JsonObject { ["at"] = 0d, ["frame"] = "full_body", ["actor"] = "a1", ["el_deg"] = 20 })
                : new JsonArray(new JsonObject { ["at"] = 0d, ["view"] = firstView }),
        };
        var path = SceneFilePath(SetBuildSceneId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await IOFile.WriteAllTextAsync(path, scene.ToJsonString(SceneWriteOptions) + "\n");
    }
}
