/*
 * Turns one garment entry from a JSON design file into an immutable ShellSpec, throwing
 * FormatException with the item id as soon as an entry breaks a rule. Parse reads the required
 * region first, then optional blocks (footwear, top band, shaft, lacing, trim, garter, necktie),
 * each read only when its key holds an object. Missing numbers fall back to defaults through
 * Number, and every material goes through ParseMaterial. Some blocks are validated after
 * construction by checking the built record's own fields, and some values are clamped rather than
 * rejected.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Appearance;

/// <summary>
/// 仕立て品目の「外皮」の仕様。JSON 品目から覆う領域・材質・厚み・素肌の隠し方と、
/// 靴底・上端の縁・筒・紐・飾り・ガーター・ネクタイの付属を読み取る。
/// </summary>
public sealed record ShellSpec(
    ShellRegion Region, double ThicknessMm, ShellMaterial Material,
    // 素肌を隠すか — auto＝Material.IsOpaque／always／never
    string HideSkin, double EdgeMarginCm,
    FootwearSpec? Footwear = null,
    TopBandSpec? TopBand = null,
    ShaftSpec? Shaft = null, LacingSpec? Lacing = null, BootTrimSpec? Trim = null,
    GarterSpec? Garter = null, NecktieSpec? Necktie = null,
    bool HideUnderClothFlag = false)
{
    /// <summary>
    /// With "auto", hiding follows the material's opacity. Parse accepts only the three listed
    /// strings, but a record built directly with any other string also behaves as "auto".
    /// </summary>
    public bool HidesSkin => HideSkin switch { "always" => true, "never" => false, _ => Material.IsOpaque };

    /// <summary>仕様書の 1 品目を解析する。</summary>
    public static ShellSpec Parse(string id, JsonObject raw)
    {
        // Region is the only block that must be present; every other top-level key may be missing.
        var region = raw["region"] as JsonObject
            ?? throw new FormatException($"品目 {id} に region が無い");
        // Returns null when the key is missing or not an object, which leaves that side of the
        // region unset. A present bound must name a landmark, while offset and tilt default to 0.
        HeightBound? bound(string key)
        {
            if (region[key] is not JsonObject b) return null;
            var landmark = b["landmark"]?.GetValue<string>()
                ?? throw new FormatException($"品目 {id} の region.{key} に landmark が無い");
            return new HeightBound(landmark, Number(b["offset_cm"], 0), Number(b["tilt_z"], 0));
        }
        // A missing or non-array key yields an empty list, and null or empty-string entries are
        // dropped.
        string[] bones(string key) => region[key] is JsonArray a
            ? a.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToArray() : [];
        FootOpening? footOpening = null;
        if (region["foot_opening"] is JsonObject fo)
        {
            (double t, double h) knot(JsonNode? k)
                => k is JsonArray p && p.Count >= 2
                    ? (Number(p[0], 0), Number(p[1], 1))
                    : throw new FormatException($"品目 {id} の foot_opening.knots は [[t, h], …]");
            // Knots are sorted by t, so the file may list them in any order: [[0.8, 2], [0.2, 1]]
            // becomes t 0.2 then 0.8. Each knot needs at least two elements and extra ones are
            // ignored. A non-numeric t reads as 0 and a non-numeric h as 1.
            var knots = Enumerable.OrderBy(
                (fo["knots"] as JsonArray ?? throw new FormatException(
                    $"品目 {id} の foot_opening に knots が無い")).Select(knot),
                k => k.t).ToArray();
            // An empty knots array is rejected here; a missing one was already rejected above.
            if (knots.Length == 0)
                throw new FormatException($"品目 {id} の foot_opening.knots が空");
            footOpening = new FootOpening(knots);
        }
        // The minimum bone weight defaults to 0.5 when absent.
        var shell = new ShellRegion(bound("below"), bound("above"),
                                    bones("include_bones"), bones("exclude_bones"),
                                    Number(region["min_weight"], 0.5), footOpening);

        // A missing material block still yields a full material made entirely of ParseMaterial's
        // defaults.
        var material = ParseMaterial(raw["material"] as JsonObject ?? new JsonObject());
        // An absent hide_skin means "auto". Any other string, including a different letter case,
        // is rejected.
        var hideSkin = raw["hide_skin"]?.GetValue<string>() ?? "auto";
        if (hideSkin is not ("auto" or "always" or "never"))
            throw new FormatException($"品目 {id} の hide_skin は auto／always／never（{hideSkin}）");

        // Footwear needs a sole object; the toe block may be omitted.
        FootwearSpec? footwear = null;
        if (raw["footwear"] is JsonObject fw)
        {
            var toe = fw["toe"] as JsonObject ?? new JsonObject();
            var sole = fw["sole"] as JsonObject
                ?? throw new FormatException($"品目 {id} の footwear に sole が無い");
            // The toe start and taper are clamped into 0..1, but extend_cm is taken as given.
            double tFrom = Math.Clamp(Number(toe["from"], 0.7), 0, 1);
            double tExtend = Number(toe["extend_cm"], 0);
            double tTaper = Math.Clamp(Number(toe["taper"], 0), 0, 1);
            double soleCm = Number(sole["thickness_cm"], 1.0);
            double margin = Number(sole["margin_cm"], 0.3);
            var solem = sole["material"] as JsonObject ?? new JsonObject();
            // The sole is always fully opaque, whatever opacity or denier its material block
            // gives.
            var soleMat = ParseMaterial(solem) with { Opacity = 1f };
            var tread = sole["tread"] as JsonObject;
            // Without a tread block the depth is 0, and pitch and height keep their defaults, so
            // the tread check below is skipped. A present tread block defaults to a depth of 0.30.
            double tdDepth = tread != null ? Number(tread["depth_cm"], 0.30) : 0,
                   tdPitch = tread != null ? Number(tread["pitch_cm"], 1.20) : 1.20,
                   tdHeight = tread != null ? Number(tread["height_cm"], 0.8) : 0.8;
            footwear = new FootwearSpec(tFrom, tExtend, tTaper, soleCm, margin, soleMat,
                tdDepth, tdPitch, tdHeight,
                Math.Clamp(Number(sole["slice_cm"], 0.5), 0.2, 3),        // 細片区切り（0.5cm）
                Number(sole["heel_cm"], 0),                               // 踵の厚み（0＝平ら）
                Math.Clamp(Number(sole["heel_length"], 0.27), 0.10, 0.50),// 踵の奥行き＝足長比
                Math.Clamp(Number(sole["ball_t"], 0.7), 0.5, 0.9));       // 土踏まず始点
            // A heel of 0 means flat. Any other heel must exceed the sole thickness: with
            // thickness 1.0, a heel of 1.0 fails and 1.5 passes.
            if (footwear.HeelCm != 0 && footwear.HeelCm <= footwear.SoleThicknessCm)
                throw new FormatException($"品目 {id} の footwear.sole.heel_cm は 0（平ら）か thickness_cm より大きい数");
            // Runs only for a grooved sole. The height must lie strictly between 0 and the
            // thickness, so the default height of 0.8 fails on a sole 0.5 thick.
            if (footwear.TreadDepthCm > 0 && (footwear.TreadPitchCm <= 0
                || footwear.TreadHeightCm <= 0 || footwear.TreadHeightCm >= footwear.SoleThicknessCm))
                throw new FormatException($"品目 {id} の footwear.sole.tread は pitch_cm＞0・0＜height_cm＜thickness_cm");
            // Runs after the heel and tread checks, so a bad thickness may surface as one of those
            // errors first.
            if (footwear.SoleThicknessCm <= 0)
                throw new FormatException($"品目 {id} の footwear.sole.thickness_cm は正の数");
        }

        TopBandSpec? topBand = null;
        if (raw["top_band"] is JsonObject tb)
        {
            // Checks the parsed region, so region.below must be an object with a landmark, not
            // just present.
            if (shell.Below == null)
                throw new FormatException($"品目 {id} の top_band は region.below（上端）が要る");
            var topMat = tb["material"] as JsonObject ?? new JsonObject();
            var bandMat = ParseMaterial(topMat);
            // A blank or whitespace texture becomes null in ParseMaterial and is rejected here
            // too. Unlike the other parts, the band keeps its own opacity.
            if (bandMat.Texture == null)
                throw new FormatException($"品目 {id} の top_band に material.texture（縁の柄）が無い");
            // The band height defaults to 6 and must come out positive.
            topBand = new TopBandSpec(Number(tb["height_cm"], 6), bandMat);
            if (topBand.HeightCm <= 0)
                throw new FormatException($"品目 {id} の top_band.height_cm は正の数");
        }

        // When a shaft object is present, missing fields fall back to a flare of 0.5, the
        // Foot_back_L landmark and an offset of 3.
        var shaftSpec = raw["shaft"] is JsonObject shaft
            ? new ShaftSpec(Number(shaft["flare_cm"], 0.5),
                            shaft["from"]?.GetValue<string>() ?? "Foot_back_L",
                            Number(shaft["from_offset_cm"], 3))
            : null;

        // The lace, eyelet and bow sub-objects are all optional, and every value has a default.
        LacingSpec? lacingSpec = null;
        if (raw["lacing"] is JsonObject lace)
        {
            var laceStrap = lace["lace"] as JsonObject ?? new JsonObject();
            var eye = lace["eyelet"] as JsonObject ?? new JsonObject();
            var bowSpec = lace["bow"] as JsonObject ?? new JsonObject();
            double column = Number(lace["column_cm"], 1.2),
                   pitch = Number(lace["pitch_cm"], 2.0),
                   startBelow = Number(lace["start_below_top_cm"], 1.5),
                   endT = Number(lace["end_t"], 0.55);
            double width = Number(laceStrap["width_cm"], 0.35),
                   liftC = Number(laceStrap["lift_cm"], 0.12);
            var laceMat = ParseMaterial(laceStrap["material"] as JsonObject ?? new JsonObject())
                          with { Opacity = 1f };
            double eyeR = Number(eye["radius_cm"], 0.22),
                   eyeRing = Number(eye["ring_cm"], 0.08);
            // The segment count is truncated toward zero and raised to at least 4: 2.9 becomes 2,
            // then 4.
            int eyeSeg = Math.Max(4, (int)Number(eye["segments"], 8));
            var eyeMat = ParseMaterial(eye["material"] as JsonObject ?? new JsonObject()) with { Opacity = 1f };
            double loopCm = Number(bowSpec["loop_cm"], 3.0),
                   tailCm = Number(bowSpec["tail_cm"], 9.0);
            lacingSpec = new(column, pitch, startBelow, endT,
                             width, liftC, laceMat,
                             eyeR, eyeRing, eyeSeg, eyeMat, loopCm, tailCm);
            // Only pitch and column are checked; the other lacing values are passed through
            // unchecked.
            if (lacingSpec.PitchCm <= 0 || lacingSpec.ColumnCm <= 0)
                throw new FormatException($"品目 {id} の lacing.pitch_cm・column_cm は正の数");
        }

        BootTrimSpec? trim = null;
        if (raw["trim"] is JsonObject trimObj)
        {
            // A missing or non-array straps key gives no straps. A non-object entry still yields
            // one strap at 0.5 with width 2.0.
            var straps = trimObj["straps"] as JsonArray;
            var strapSpecs = straps == null
                ? Array.Empty<(double at, double widthCm)>()
                : Enumerable.Select(straps, x => x is JsonObject o
                    ? (at: Number(o["at"], 0.5), widthCm: Number(o["width_cm"], 2.0))
                    : (at: 0.5, widthCm: 2.0)).ToArray();
            var buckle = trimObj["buckle"] as JsonObject ?? new JsonObject();
            var bowSpec = trimObj["bow"] as JsonObject ?? new JsonObject();
            var cuff = trimObj["cuff"] as JsonObject ?? new JsonObject();
            double strapLift = Number(trimObj["strap_lift_cm"], 0.12);
            double bWidth = Number(buckle["width_cm"], 1.6),
                   bHeight = Number(buckle["height_cm"], 2.2),
                   bBar = Number(buckle["bar_cm"], 0.28),
                   bLift = Number(buckle["lift_cm"], 0.15);
            double cSize = Number(bowSpec["size_cm"], 4.5),
                   cLift = Number(bowSpec["lift_cm"], 0.30),
                   cOffset = Number(bowSpec["offset_cm"], 3.0);
            var bowMat = ParseMaterial(bowSpec["material"] as JsonObject ?? new JsonObject())
                         with { Opacity = 1f };
            // A cuff height of 0 turns the cuff off; the wave, amplitude and flare values are
            // still stored.
            trim = new BootTrimSpec(strapSpecs, strapLift, bWidth, bHeight, bBar, bLift,
                cSize, cLift, cOffset, bowMat,
                Number(cuff["height_cm"], 0),   // 0＝無効
                Number(cuff["wave_cm"], 1.6),
                Number(cuff["amp_cm"], 0.45),
                Number(cuff["flare_cm"], 0.8));
        }
        // A garter needs both a belt and a straps object.
        GarterSpec? garter = null;
        if (raw["garter"] is JsonObject gt)
        {
            var belt = gt["belt"] as JsonObject
                ?? throw new FormatException($"品目 {id} の garter に belt が無い");
            var straps = gt["straps"] as JsonObject
                ?? throw new FormatException($"品目 {id} の garter に straps が無い");
            // Returns a bound pinned to a landmark with tilt fixed at 0. It throws when the object
            // or its landmark is missing, and the offset defaults to 0.
            HeightBound pinBound(JsonObject? b, string key)
                => b != null
                    ? (b["landmark"]?.GetValue<string>()
                       ?? throw new FormatException($"品目 {id} の garter の {key} に landmark が無い"))
                        is string lm ? new HeightBound(lm, Number(b["offset_cm"], 0), 0)
                        : throw new FormatException($"品目 {id} の garter の {key} が無い")
                    : throw new FormatException($"品目 {id} の garter の {key} が無い");
            var topBound = pinBound(belt["top"] as JsonObject, "belt.top");
            double beltH = Number(belt["height_cm"], 4.0),
                   beltLift = Number(belt["lift_cm"], 0.15);
            var botBound = pinBound(straps["bottom"] as JsonObject, "straps.bottom");
            double stW = Number(straps["width_cm"], 1.2),
                   stLift = Number(straps["lift_cm"], 0.10);
            // Without angles_deg the straps sit at 15 and 165 degrees; non-numeric entries read as
            // 0.
            var ang = straps["angles_deg"] as JsonArray;
            garter = new GarterSpec(topBound, beltH, beltLift, botBound, stW, stLift,
                ang != null ? Enumerable.Select(ang, x => Number(x, 0)).ToArray() : [15, 165],
                gt["hide_under_cloth"]?.GetValue<bool>() ?? true);
            // Only the belt height and strap width are validated here.
            if (garter.BeltHeightCm <= 0 || garter.StrapWidthCm <= 0)
                throw new FormatException($"品目 {id} の garter の height_cm・width_cm は正の数");
        }

        // The necktie has no validation step. The knot top defaults to Neck +1.0 and the blade tip
        // to Navel −2.0 through ParseBound, and only widen_at and step_cm are clamped.
        NecktieSpec? necktie = null;
        if (raw["necktie"] is JsonObject nt)
        {
            var knot = nt["knot"] as JsonObject ?? new JsonObject();
            var blade = nt["blade"] as JsonObject ?? new JsonObject();
            necktie = new NecktieSpec(
                ParseBound(knot["top"], "Neck", 1.0),
                Number(knot["height_cm"], 4.0),
                Number(knot["top_width_cm"], 3.8),
                Number(knot["bottom_width_cm"], 2.8),
                Number(knot["lift_cm"], 1.0),
                ParseBound(blade["tip"], "Navel", -2.0),
                Number(blade["width_cm"], 8.0),
                Math.Clamp(Number(blade["widen_at"], 0.75), 0.05, 1.0),
                Number(blade["tip_cm"], 4.0),
                Number(blade["lift_cm"], 0.35),
                Number(blade["thick_cm"], 0.15),
                Math.Clamp(Number(blade["step_cm"], 1.5), 0.3, 5.0),
                Number(nt["pattern_angle_deg"], 0));
        }

        // The item-level defaults are a thickness of 1.0 mm, an edge margin of 1.5 cm and not
        // hiding under cloth.
        return new ShellSpec(
            shell, Number(raw["thickness_mm"], 1.0),
            material, hideSkin, Number(raw["edge_margin_cm"], 1.5),
            footwear, topBand,
            shaftSpec,
            lacingSpec,
            trim, garter, necktie, raw["hide_under_cloth"]?.GetValue<bool>() ?? false);
    }

    /// <summary>{landmark, offset_cm} から位置を作る（無ければ既定の目印と高さ）。</summary>
    internal static HeightBound ParseBound(JsonNode? n, string fallback, double off)
        => (n as JsonObject) is { } b
            ? new HeightBound(b["landmark"]?.GetValue<string>() ?? fallback,
                              Number(b["offset_cm"], off), 0)
            : new HeightBound(fallback, off, 0);

    /// <summary>
    /// An explicit opacity is clamped into 0..1 and takes precedence. A denier is converted only
    /// when opacity is absent, with a non-numeric denier read as 100, and fully opaque is the
    /// result when neither is given.
    /// </summary>
    internal static ShellMaterial ParseMaterial(JsonObject material)
    {
        // Needs at least three entries and uses only the first three. A shorter or missing array
        // gives mid grey, and a non-numeric channel reads as 0.5.
        var color = material["color"] as JsonArray is { Count: >= 3 } c
            ? c.Select(x => (float)Number(x, 0.5)).ToArray() : [0.5f, 0.5f, 0.5f];
        // 不透明度（opacity が無ければ denier から換算）
        float opacity = material["opacity"] is { } opv
                ? (float)Math.Clamp(Number(opv, 1), 0, 1)
                : material["denier"] is { } dv ? ShellMaterial.OpacityFromDenier(Number(dv, 100)) : 1f;
        // A blank texture is stored as null. Roughness defaults to 0.7 and the repeat length to 10
        // cm.
        var texture = material["texture"]?.GetValue<string>();
        return new ShellMaterial(
            color[0], color[1], color[2], opacity,
            (float)Number(material["roughness"], 0.7),
            string.IsNullOrWhiteSpace(texture) ? null : texture,
            Number(material["repeat_cm"], 10));
    }

    /// <summary>
    /// Reads the node as a double, or failing that as an int. A missing, null or non-numeric node
    /// gives the fallback. It applies no range limits, so callers clamp or validate where needed.
    /// </summary>
    internal static double Number(JsonNode? node, double fallback)
        => node is JsonValue v && v.TryGetValue<double>(out var d) ? d
         : node is JsonValue v2 && v2.TryGetValue<int>(out var i) ? i : fallback;
}
