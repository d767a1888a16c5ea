/*
 * The lighting presets LightRig applies: a named set of lamps placed around the focus by azimuth,
 * elevation and distance (metres), optional room lamps at fixed places, and an ambient level.
 * Lamp colours are colour temperatures turned into RGB by Blackbody, shifted by the warmth knob,
 * and evened out by LumaCompensation so a warmer lamp is not dimmer. Override lays a set's
 * light_params JSON ({"key": {"kelvin": .., "intensity": ..}, "ambient_level": ..}) over a preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace NorroRia.Rbfx;

public static class LightingPresets
{
    /// <summary>
    /// Direct は舞台の光（スロットに置かない）、Camera はカメラに付いてくる灯。
    /// </summary>
    public enum Kind { Directional, Spot, Point, Direct, Camera }

    /// <summary>focus からの方位・仰角（度）と距離（m）で置く灯。</summary>
    public sealed record Lamp(Kind Kind, float Kelvin, float Intensity, float AzDeg, float ElDeg,
        float DistanceM = 2.5f, float RangeM = 0f, float SpotDeg = 30f);

    /// <summary>部屋の灯具。AtM があればその場所（m）に固定、無ければ focus からの方位・仰角・距離。</summary>
    public sealed record RoomLamp(string Id, Kind Kind, float Kelvin, float Intensity,
        float AzDeg = 0f, float ElDeg = 45f, float DistanceM = 3f, float RangeM = 8f, float SpotDeg = 40f,
        (float x, float y, float z)? AtM = null, (float x, float y, float z)? AimM = null,
        (float r, float g, float b)? Color = null, bool RoomFixed = false);

    /// <summary>照明の組。Lamps の先頭がキー灯。</summary>
    public sealed record Preset(string Id, string Name, IReadOnlyList<(string Key, Lamp Lamp)> Lamps,
        float AmbientKelvin, float AmbientLevel, IReadOnlyList<RoomLamp> RoomLamps,
        (float r, float g, float b)? AmbientRgb = null)
    {
        public Lamp Key => Lamps[0].Lamp;
    }

    public static readonly IReadOnlyList<Preset> BuiltIn = new[]
    {
        new Preset("bright_studio", "明るいスタジオ", new[]
        {
            ("key", new Lamp(Kind.Directional, 5600f, 1.6f, 35f, 40f)),
            ("fill", new Lamp(Kind.Directional, 6000f, 0.7f, -50f, 15f)),
            ("rim", new Lamp(Kind.Directional, 6500f, 0.8f, 160f, 35f)),
        }, 6500f, 0.35f, Array.Empty<RoomLamp>()),
        new Preset("evening_window", "夕方の窓辺", new[]
        {
            ("key", new Lamp(Kind.Directional, 3200f, 1.4f, 70f, 12f)),
            ("fill", new Lamp(Kind.Point, 4500f, 0.5f, -40f, 20f, 2.5f, 8f)),
        }, 4200f, 0.22f, new[]
        {
            new RoomLamp("lamp", Kind.Point, 2700f, 0.6f, -120f, 30f, 2.0f, 6f),
        }),
        new Preset("stage_spot", "舞台のスポット", new[]
        {
            ("key", new Lamp(Kind.Spot, 4800f, 3.0f, 0f, 55f, 4f, 12f, 24f)),
            ("rim", new Lamp(Kind.Spot, 6500f, 1.2f, 180f, 45f, 4f, 12f, 30f)),
        }, 6000f, 0.12f, Array.Empty<RoomLamp>()),
        new Preset("follow_cam", "カメラ追従", new[]
        {
            ("key", new Lamp(Kind.Camera, 5600f, 1.8f, 0f, 0f)),
            ("rim", new Lamp(Kind.Directional, 6500f, 0.6f, 160f, 35f)),
        }, 6500f, 0.3f, Array.Empty<RoomLamp>()),
    };

    /// <summary>id の組（無ければ null）。</summary>
    public static Preset? Find(string id) => BuiltIn.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// 組に light_params の形の値を重ねる。知らない灯や項目は notes に書いて飛ばす。
    /// id が組に無ければ先頭の組を土台にする。
    /// </summary>
    public static Preset Override(string id, JsonObject json, Action<string> notes)
    {
        var basis = Find(id) ?? BuiltIn[0] with { Id = id };
        var lamps = basis.Lamps.ToList();
        float ambientLevel = basis.AmbientLevel, ambientKelvin = basis.AmbientKelvin;
        foreach (var (key, value) in json)
        {
            switch (key)
            {
                case "ambient_level" when Num(value) is { } level: ambientLevel = level; continue;
                case "ambient_kelvin" when Num(value) is { } kelvin: ambientKelvin = kelvin; continue;
            }
            int at = lamps.FindIndex(l => l.Key == key);
            if (at < 0 || value is not JsonObject o)
            {
                notes($"照明の組「{basis.Id}」に「{key}」は無い（飛ばす）");
                continue;
            }
            var lamp = lamps[at].Lamp;
            foreach (var (field, v) in o)
            {
                if (Num(v) is not { } f) { notes($"「{key}.{field}」が数でない（飛ばす）"); continue; }
                lamp = field switch
                {
                    "kelvin" => lamp with { Kelvin = f },
                    "intensity" => lamp with { Intensity = f },
                    "az" or "az_deg" => lamp with { AzDeg = f },
                    "el" or "el_deg" => lamp with { ElDeg = f },
                    "distance" or "distance_m" => lamp with { DistanceM = f },
                    "range" or "range_m" => lamp with { RangeM = f },
                    "spot" or "spot_deg" => lamp with { SpotDeg = f },
                    _ => Skip(lamp, $"「{key}.{field}」は知らない項目（飛ばす）"),
                };
            }
            lamps[at] = (key, lamp);
        }
        return basis with { Lamps = lamps, AmbientLevel = ambientLevel, AmbientKelvin = ambientKelvin };

        Lamp Skip(Lamp lamp, string note) { notes(note); return lamp; }
        static float? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? (float)d : null;
    }

    /// <summary>色温度つまみ（-1..+1）で色温度をずらす。+1 で 0.7 倍（暖かく）、-1 で 1.3 倍。</summary>
    public static float ShiftKelvin(float kelvin, float warmth) => kelvin * (1f - 0.3f * warmth);

    /// <summary>色温度の光の色（最大の成分を 1 にした RGB）。</summary>
    public static (float r, float g, float b) Blackbody(float kelvin)
    {
        // Fit of the Planckian locus in sRGB over 1000–40000 K, in hundreds of kelvin.
        double t = Math.Clamp(kelvin, 1000f, 40000f) / 100.0;
        double r = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
        double g = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
        double b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        r = Math.Clamp(r, 0, 255); g = Math.Clamp(g, 0, 255); b = Math.Clamp(b, 0, 255);
        var max = Math.Max(r, Math.Max(g, b));
        return ((float)(r / max), (float)(g / max), (float)(b / max));
    }

    /// <summary>色で暗く見えないように掛ける倍率（輝度の逆数。白で 1、上限 3）。</summary>
    public static float LumaCompensation((float r, float g, float b) rgb)
    {
        var luma = 0.2126f * rgb.r + 0.7152f * rgb.g + 0.0722f * rgb.b;
        return 1f / Math.Max(luma, 1f / 3f);
    }

    /// <summary>方位（度、0 で正面＝+Z、90 で +X）と仰角（度）から、focus から灯への単位ベクトル。</summary>
    public static (float x, float y, float z) FromDirection(float azDeg, float elDeg)
    {
        float az = azDeg * MathF.PI / 180f, el = elDeg * MathF.PI / 180f;
        return (MathF.Cos(el) * MathF.Sin(az), MathF.Sin(el), MathF.Cos(el) * MathF.Cos(az));
    }
}
