/*
 * Turns one item definition's JSON object into a RigidSpec, throwing FormatException with the item
 * id whenever a required piece is missing or out of range. Parse reads the bone and model block
 * first, then the optional fit landmarks and the shell material. It builds the glasses shape only
 * for generate "glasses", which needs fit already read. It builds the external model and its hair
 * hiding only when a glb path is given. Numbers come through JNum or ShellSpec.Number with a
 * fallback per key, and several are clamped so the later geometry stays in range.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Appearance;

/// <summary>剛体品目の定義。</summary>
public sealed record RigidSpec(string Bone, string Generate, string Glb, RigidFit Fit,
    GlassesSpec? Glasses, ShellMaterial Material, RigidModelSpec? Model = null, HairHideSpec? Hair = null)
{
    /// <summary>
    /// A definition must name at least one source, generate or glb or both; with only glb, Glasses
    /// stays null and the item is placed purely as an external model.
    /// </summary>
    public static RigidSpec Parse(string id, JsonObject raw)
    {
        string bone = raw["bone"]?.GetValue<string>() ?? "Head";
        var model = raw["model"] as JsonObject
            ?? throw new FormatException($"品目 {id} に model が無い");
        string generate = model["generate"]?.GetValue<string>() ?? "";
        string? glb = model["glb"]?.GetValue<string>();
        if (generate.Length == 0 && string.IsNullOrWhiteSpace(glb))
            throw new FormatException($"品目 {id} の model に generate か glb が要る");
        RigidFit? fit = null;
        if (raw["fit"] is JsonObject fitObj)
        {
            // 目印の集団と、取り付け先（ear_root）が要る。
            var earRoot = fitObj["ear_root"] as JsonObject
                ?? throw new FormatException($"品目 {id} の fit に ear_root が無い");
            // The ear-root offset must hold at least three entries, read as x, y, z; a shorter
            // array is rejected below, while a longer one is kept as it is.
            var offset = ((earRoot["offset_cm"] as JsonArray)
                ?? throw new FormatException($"品目 {id} の fit.ear_root に offset_cm が無い"))
                .Select(x => ShellSpec.Number(x, 0)).ToArray();
            if (offset.Length < 3) throw new FormatException($"品目 {id} の fit.ear_root.offset_cm は [x, y, z]");
            // The five main landmark groups go through the strict overload and must be non-empty,
            // while the two nose-pad groups use the lenient one and may come back empty.
            fit = new RigidFit(
                Indices(fitObj, "bridge", id),
                Indices(fitObj, "eye_right", id),
                Indices(fitObj, "eye_left", id),
                Indices(fitObj, "side_right", id),
                Indices(fitObj, "side_left", id),
                earRoot["from"]?.GetValue<string>() ?? "HeadTop",
                offset,
                Indices(fitObj, "pad_right"),
                Indices(fitObj, "pad_left"));
        }
        var matObj = raw["material"] as JsonObject ?? new JsonObject();
        var material = ShellSpec.ParseMaterial(matObj);
        GlassesSpec? glasses = null;
        if (generate == "glasses")
        {
            // Glasses are fitted to face landmarks, so this relies on fit having been parsed
            // above; reading glasses before fit would always fail here.
            if (fit == null) throw new FormatException($"品目 {id}（glasses）に fit（合わせの目印）が無い");
            var g = raw["glasses"] as JsonObject
                ?? throw new FormatException($"品目 {id} に glasses（形）が無い");
            var lens = g["lens"] as JsonObject ?? new JsonObject();
            var rim = g["rim"] as JsonObject ?? new JsonObject();
            var bridgeO = g["bridge"] as JsonObject ?? new JsonObject();
            var temple = g["temple"] as JsonObject ?? new JsonObject();
            NosePadSpec? pads = null;
            // Nose pads are built only when both pad groups hold at least one valid index;
            // otherwise Pads is null even if nose_pads is defined.
            if (fit.PadRight.Length > 0 && fit.PadLeft.Length > 0)
            {
                var np = g["nose_pads"] as JsonObject ?? new JsonObject();
                double w2 = JNum(np, "width_cm", 0.6);
                double h2 = JNum(np, "height_cm", 1.0);
                double gap2 = JNum(np, "gap_cm", 0.1);
                double rad2 = JNum(np, "arm_radius_mm", 0.6);
                double ang2 = JNum(np, "arm_angle_deg", 25.0);
                var padMat = np["material"] as JsonObject ?? new JsonObject();
                // Pad material is always made fully opaque, whatever opacity its JSON gives.
                pads = new NosePadSpec(w2, h2, gap2, rad2, ang2,
                    ShellSpec.ParseMaterial(padMat) with { Opacity = 1f });
            }
            double lw = JNum(lens, "width_cm", 4.8);
            double lh = JNum(lens, "height_cm", 3.4);
            // Clamped to 0..1, so 1.7 becomes 1 and -0.2 becomes 0.
            double squareness = Math.Clamp(JNum(lens, "squareness", 0.4), 0, 1);
            double clearance = JNum(lens, "clearance_cm", 0.5);
            double centerDown = JNum(lens, "center_down_cm", 0.3);
            double tilt = JNum(lens, "tilt_deg", 8.0);
            var lensMat = lens["material"] as JsonObject ?? new JsonObject();
            // Absent sub-blocks read as empty objects, so every dimension falls back to its
            // default. The cast truncates before the floor, so segments 47.9 gives 47, while 6 is
            // raised to 12. Tube sides are floored at 4, taper is clamped to ±0.4 and top_scale is
            // floored at 0.5.
            glasses = new GlassesSpec(lw, lh, squareness, clearance, centerDown, tilt,
                ShellSpec.ParseMaterial(lensMat),
                JNum(rim, "radius_mm", 0.8), Math.Max(12, (int)JNum(rim, "segments", 48)),
                JNum(bridgeO, "radius_mm", 0.8), JNum(bridgeO, "up_cm", 0.6), JNum(bridgeO, "bow_cm", 0.3),
                JNum(bridgeO, "min_width_cm", 1.4),
                JNum(temple, "radius_mm", 0.9), JNum(temple, "clearance_cm", 0.3),
                JNum(temple, "hinge_angle_deg", 15.0),
                JNum(temple, "hinge_back_cm", 0.5), JNum(temple, "ear_rest_up_cm", 3.0),
                JNum(temple, "drop_cm", 2.5), JNum(temple, "beyond_ear_cm", 1.0),
                Math.Max(4, (int)JNum(g, "tube_sides", 8)), pads,
                // 形の数字（〈前カメラの形に合わせて〉調整）。taper は末広、
                // corner_lift_cm は上のエッジの揚がり（中央 0＝据え置き）。
                Math.Clamp(JNum(lens, "taper", 0.0), -0.4, 0.4),
                Math.Max(0, JNum(lens, "corner_lift_cm", 0.0)),
                (g["rim"] as JsonObject)?["top_only"]?.GetValue<bool>() ?? false,
                Math.Max(0.5, JNum(rim, "top_scale", 1.0)));
            // Only lens width and height are checked for sign, after the whole spec is built;
            // other dimensions pass as read.
            if (glasses.LensWidthCm <= 0 || glasses.LensHeightCm <= 0)
                throw new FormatException($"品目 {id} の glasses.lens の幅・高さは正の数");
        }
        else if (generate.Length > 0)
        {
            // Any other non-empty generate is rejected, so glasses is the only generated shape
            // accepted.
            throw new FormatException($"品目 {id} の model.generate「{generate}」は知らない（glasses だけ）");
        }
        // 付属アセット（剛体の外部モデル化）。glb があれば外部モデルとして頭部に載る。
        // 名前付きマテリアル ＝ AToI の定義色。
        RigidModelSpec? rigidModel = null;
        HairHideSpec? hair = null;
        // Hair hiding is read only together with an external model, so a hair block on a
        // generate-only item is ignored.
        if (!string.IsNullOrWhiteSpace(glb))
        {
            string u = model["units"]?.GetValue<string>() ?? "m";
            // The factor maps the model's units to centimetres: with mm, 25 × 0.1 = 2.5 cm; with
            // the default m, 0.146 × 100 = 14.6 cm.
            double scale = u switch { "m" => 100.0, "cm" => 1.0, "mm" => 0.1,
                _ => throw new FormatException($"品目 {id} の model.units「{u}」は m／cm／mm") };
            var offArr = model["offset_cm"] as JsonArray;
            // Unlike the fit offset, an offset with fewer than three entries is replaced by zeros
            // rather than rejected.
            var off = offArr != null && offArr.Count >= 3
                ? offArr.Select(x => ShellSpec.Number(x, 0)).ToArray()
                : new[] { 0.0, 0.0, 0.0 };
            // 素材色の名前継ぎ。parts の部材名 → 定義色（部材の material から読む）。
            var mats = new Dictionary<string, ShellMaterial>(StringComparer.Ordinal);
            // Part names are matched ordinally, so case matters; parts without a material object
            // are skipped.
            if (raw["parts"] is JsonObject parts)
                foreach (var (name, node) in parts)
                    if (node is JsonObject p && p["material"] is JsonObject m)
                        mats[name] = ShellSpec.ParseMaterial(m);
            rigidModel = new RigidModelSpec(glb, scale, ShellSpec.Number(model["fit_head_width_cm"], 14.6),
                model["anchor"]?.GetValue<string>() ?? "HeadTop", off, mats);
            if (raw["hair"] is JsonObject hairObj)
            {
                string hide = hairObj["hide"]?.GetValue<string>() ?? "none";
                // Only none, under_crown and push are accepted; none passes validation but leaves
                // Hair null.
                if (hide is not ("none" or "under_crown" or "push"))
                    throw new FormatException($"品目 {id} の hair.hide「{hide}」は none／under_crown／push");
                if (hide != "none")
                    hair = new HairHideSpec(hide, hairObj["crown_part"]?.GetValue<string>() ?? "crown",
                        ShellSpec.Number(hairObj["margin_cm"], 0));
            }
        }
        return new RigidSpec(bone, generate, glb, fit, glasses, material, rigidModel, hair);
    }

    /// <summary>
    /// Each entry is read with fallback -1 and negative results are dropped; an array left empty
    /// after that filter throws, so [-1, -2] fails just like [].
    /// </summary>
    private static int[] Indices(JsonObject o, string key, string id)
        => ((o[key] as JsonArray)
            ?? throw new FormatException($"品目 {id} の fit に {key} が無い"))
            .Select(x => (int)ShellSpec.Number(x, -1)).Where(x => x >= 0).ToArray()
        is { Length: > 0 } a ? a
        : throw new FormatException($"品目 {id} の fit.{key} が空");

    /// <summary>
    /// A missing key or a non-array gives an empty array instead of throwing, with the same
    /// negative filter.
    /// </summary>
    private static int[] Indices(JsonObject o, string key)
        => o[key] is JsonArray a ? a.Select(x => (int)ShellSpec.Number(x, -1)).Where(x => x >= 0).ToArray()
            : Array.Empty<int>();

    internal static double JNum(JsonObject o, string key, double fallback)
        => ShellSpec.Number(o[key], fallback);
}
