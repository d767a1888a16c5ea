/*
 * Reads a prop definition from a JSON object into an immutable record, resolving its file names
 * against the prop's directory and filling defaults for missing numbers. Parse throws
 * FormatException only for structural mistakes: a wrong schema, a missing id or model, or
 * malformed anchors, sounds or screen. Bad values such as a missing to_meters or an out-of-range
 * size are kept as NaN or as given, and Validate later reports them as messages. DropBadSounds is
 * a separate pass that returns the item with unusable sound entries removed, logging each one.
 * Validate lists the other rule breaks without changing anything and checks no sounds.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Localization;

namespace NorroRia.Motion;

/// <summary>物の品目（schema "atoi-prop-1"）。形（glb）・色・法線／鏡面マップ・大きさ（sizes）・目印（anchors）、
/// 開きもの（opening）・扉（door）・音（sounds）・画面（screen）を持つ。
/// <para>
/// 目印の値は素の 3 数 <c>[x, y, z]</c> か、<c>{"at": [x, y, z], "box": [幅, 厚み, 奥行]}</c>（箱を足す物）。
/// 音の値はファイル名か <c>{"file": …, "offset_s": …}</c>。
/// </para>
/// </summary>
public sealed record PropItem(
    string Id, int Version, string DisplayName,
    string Model, string? Texture,
    float ToMeters, float FrontYawDeg,
    IReadOnlyDictionary<string, float> Sizes,
    IReadOnlyDictionary<string, Vector3> Anchors,
    string Directory,
    string? Normal = null, string? Specular = null,
    IReadOnlyDictionary<string, Vector3>? AnchorBoxes = null,
    string? Mount = null, PropItem.OpeningSpec? Opening = null, PropItem.DoorSpec? Door = null,
    IReadOnlyDictionary<string, PropItem.SoundSpec>? Sounds = null,
    PropItem.ScreenSpec? Screen = null)
{
    /// <summary>
    /// The string constants are compared with ordinal, case-sensitive equality, so JSON values must
    /// match them exactly; a kind of "Door", for instance, is not treated as a door.
    /// </summary>
    public const string FitContain = "contain";
    public const string MountWall = "wall";
    public const string OpeningDoor = "door";
    public const string OpeningWindow = "window";
    public const string OpeningHang = "hang";
    public const string BeyondHall = "hall";
    public const string BeyondSky = "sky";
    public const string BeyondNone = "none";
    public const string Schema = "atoi-prop-1";

    /// <summary>
    /// Only these keys survive DropBadSounds; any other sound name is dropped with a log line.
    /// </summary>
    public static readonly string[] SoundKinds = { "open", "close", "closed" };
    /// <summary>
    /// Validate reports anchors whose names are not in this list, but Parse keeps them anyway.
    /// </summary>
    public static readonly string[] AnchorNames =
    {
        "seat", "back", "top", "hand_l", "hand_r", "leg_fl", "leg_fr", "leg_bl", "leg_br",
        "post_l", "post_r", "handle_front", "handle_back",
    };
    /// <summary>
    /// Validate requires each of these three names in sizes with a positive value; extra size names
    /// are allowed and still used by MetersPerUnit.
    /// </summary>
    public static readonly string[] SizeNames = { "small", "standard", "large" };

    /// <summary>色をアルファで切り抜くか（alpha_mask）。</summary>
    public bool AlphaMask { get; init; }
    /// <summary>面を両側から描くか（two_sided）。</summary>
    public bool TwoSided { get; init; }

    /// <summary>開きもの（opening）：door・window・hang。穴の寸法（m）・額縁の色・ガラス・向こう側（hall・sky・none）。</summary>
    public sealed record OpeningSpec(
        string Kind, float SillM, float GapM, float JambM, float CasingM, float FrameDepthM,
        StageSet.Rgb FrameColor, float InsetM, Vector4? Glass, float GlassAlpha, string Beyond);

    /// <summary>扉（door）：蝶番の位置・開く角度・開く／閉まる秒数・板の厚み（glb の単位）。</summary>
    public sealed record DoorSpec(float HingeX, float OpenDeg, float OpenS, float CloseS,
                                  float ThickGlb = float.NaN);

    /// <summary>音（sounds）の 1 つ：ファイル名と鳴らし始めのずれ（秒）。</summary>
    public sealed record SoundSpec(string File, double OffsetS);

    /// <summary>画面（screen）：物の中の面。</summary>
    public sealed record ScreenSpec(
        Vector4 Rect,      // x0,y0,x1,y1（glb の単位）
        float Z,           // 面の奥行の位置（glb の単位）
        string Fit,        // "contain"
        StageSet.Rgb Back,   // 面の後ろの色
        bool Lit)          // 灯を受ける紙・板か
    {
        /// <summary>枠の横縦比。</summary>
        public float Aspect
            => (Rect.Z - Rect.X) / MathF.Max(1e-6f, Rect.W - Rect.Y);
    }

    /// <summary>形のファイルのパス。</summary>
    public string ModelPath => Path.Combine(Directory, Model);
    /// <summary>色のファイルのパス（持たない物は null）。</summary>
    public string? TexturePath => Texture is null ? null : Path.Combine(Directory, Texture);
    /// <summary>法線・鏡面マップのパス（持たない物は null）。</summary>
    public string? NormalPath => Normal is null ? null : Path.Combine(Directory, Normal);
    /// <summary>
    /// Like the other path properties, this only joins names and never checks that the file exists;
    /// Validate does that.
    /// </summary>
    public string? SpecularPath => Specular is null ? null : Path.Combine(Directory, Specular);

    /// <summary>音の名前（open／close／closed）のファイルのパス（無ければ null）。</summary>
    public string? SoundPath(string kind)
        => Sounds is not null && Sounds.TryGetValue(kind, out var s)
            ? Path.Combine(Directory, s.File) : null;

    /// <summary>場所の細目の大きさで 1 単位を何メートルにするか（sizes に無い大きさは 1 倍）。</summary>
    public float MetersPerUnit(StageSet.PropPlacement placement)
        => ToMeters * Sizes.GetValueOrDefault(placement.Size, 1f);

    /// <summary>形の x・z を床の向きへ移す（GLB の x は床では鏡になる。<see cref="WallMount.GlbToFloor"/> と同じ）。</summary>
    public (float U, float V) YawFrom(float x, float z) => (-x, z);

    /// <summary>品目の JSON を読む。形式が違えば <see cref="FormatException"/>。</summary>
    public static PropItem Parse(JsonObject raw, string directory)
    {
        // The schema match is exact, and a missing schema is shown with a placeholder in the
        // message.
        var schema = raw["schema"]?.GetValue<string>();
        if (schema != Schema) throw new FormatException($"物の品目の形式が違う: {schema ?? "(無い)"}（読めるのは {Schema}）");
        var id = raw["id"]?.GetValue<string>() ?? throw new FormatException("物の品目に id が無い");

        // version falls back to 1 when it is missing or not readable as an int, so 2.5 gives 1.
        var version = raw["version"] is JsonValue v && v.TryGetValue<int>(out int vInt) ? vInt : 1;
        var display = Str.PickName(raw["display"], id);
        var model = raw["model"]?.GetValue<string>() ?? throw new FormatException("物の品目に model が無い");
        // texture is optional; when it is null, Validate forbids normal and specular.
        var texture = raw["texture"]?.GetValue<string>();

        // Non-numeric size values become NaN rather than failing the parse, so Validate's positive
        // check catches them.
        var sizes = new Dictionary<string, float>(StringComparer.Ordinal);
        if (raw["sizes"] is JsonObject so)
            foreach (var (k, n) in so) sizes[k] = Num(n, float.NaN);

        var anchors = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        var anchorBoxes = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // Each anchor is tried first as a plain three-number array, then as an object with at;
        // anything else, including an array of the wrong length, throws. Box sizes go into a
        // separate dictionary under the same name, and an anchor without a box key gets no entry
        // there.
        if (raw["anchors"] is JsonObject ao) foreach (var (k, n) in ao)
        {
            if (VecOf(n) is { } vec) { anchors[k] = vec; continue; }
            if (n is JsonObject box && VecOf(box["at"]) is { } at)
            {
                anchors[k] = at;
                // A box that is present but malformed throws, while an absent box is simply
                // skipped.
                if (box["box"] is not null)
                    anchorBoxes[k] = VecOf(box["box"]) ?? throw new FormatException($"目印「{k}」の box は [幅, 厚み, 奥行]");
                continue;
            }
            throw new FormatException($"目印「{k}」は [x, y, z] か {{\"at\": [x, y, z], \"box\": [幅, 厚み, 奥行]}}");
        }

        OpeningSpec? opening = null;
        if (raw["opening"] is JsonObject oo)
        {
            // frame_color is used only with exactly three entries; otherwise the whole default
            // colour applies, and a non-numeric entry falls back to that channel's default.
            var frame = oo["frame_color"] as JsonArray;
            // kind defaults to an empty string, which Validate reports as unknown.
            opening = new OpeningSpec(
                oo["kind"]?.GetValue<string>() ?? "",
                Num(oo["sill_m"], 0f), Num(oo["gap_m"], 0.005f), Num(oo["jamb_m"], 0.03f),
                Num(oo["casing_m"], 0.07f), Num(oo["frame_depth_m"], 0.12f),
                frame is { Count: 3 } ? new StageSet.Rgb(Num(frame[0], 0.6f), Num(frame[1], 0.45f), Num(frame[2], 0.3f))
                                      : new StageSet.Rgb(0.6f, 0.45f, 0.3f),
                Num(oo["inset_m"], 0.02f),
                oo["glass"] is JsonArray gl && gl.Count == 4
                    ? new Vector4(Num(gl[0], 0f), Num(gl[1], 0f), Num(gl[2], 0f), Num(gl[3], 0f)) : null,
                Num(oo["glass_alpha"], 0.12f),
                // 向こう側の既定：扉＝hall・窓＝sky・ほか＝none
                oo["beyond"]?.GetValue<string>() ?? (oo["kind"]?.GetValue<string>() == OpeningDoor ? BeyondHall
                                  : oo["kind"]?.GetValue<string>() == OpeningWindow ? BeyondSky : BeyondNone));
        }
        // The door block is read from the key "door", the same string as the door opening kind.
        // hinge_x and thick default to NaN so Validate can tell they were never given, while the
        // angle and the times get usable defaults.
        DoorSpec? door = raw[OpeningDoor] is JsonObject d
            ? new DoorSpec(Num(d["hinge_x"], float.NaN), Num(d["open_deg"], 90f), Num(d["open_s"], 0.9f),
                           Num(d["close_s"], 0.7f), Num(d["thick"], float.NaN))
            : null;
        // sounds stays null when the key is absent or JSON null, and DropBadSounds treats that as
        // nothing to filter.
        Dictionary<string, SoundSpec>? sounds = null;
        if (raw["sounds"] is JsonObject snd)
        {
            sounds = new Dictionary<string, SoundSpec>(StringComparer.Ordinal);
            foreach (var (k, n) in snd)
            {
                // An empty file name or a non-string scalar matches neither branch and throws.
                // offset_s is read as float and widened to double.
                if (n is JsonValue f && f.TryGetValue<string>(out var file) && file.Length > 0)
                    sounds[k] = new SoundSpec(file, 0d);
                else if (n is JsonObject obj && obj["file"]?.GetValue<string>() is { Length: > 0 } file2)
                    sounds[k] = new SoundSpec(file2, Num(obj["offset_s"], 0f));
                else throw new FormatException($"sounds の「{k}」はファイルの名前か {{\"file\", \"offset_s\"}}");
            }
        }
        else if (raw["sounds"] is not null)
            throw new FormatException("sounds は {\"open\": ファイル, …}");
        ScreenSpec? screen = null;
        if (raw["screen"] is JsonObject sc)
        {
            // A rect that is missing or lacks exactly four entries becomes all NaN, and a
            // non-numeric corner becomes NaN, so Validate reports it instead of the parse failing.
            var rect = sc["rect"] is JsonArray ra && ra.Count == 4
                ? new Vector4(Num(ra[0], float.NaN), Num(ra[1], float.NaN), Num(ra[2], float.NaN), Num(ra[3], float.NaN))
                : new Vector4(float.NaN);
            var back = sc["back"] is JsonArray ba && ba.Count == 3
                ? new StageSet.Rgb(Num(ba[0], 0.02f), Num(ba[1], 0.02f), Num(ba[2], 0.03f))
                : new StageSet.Rgb(0.02f, 0.02f, 0.03f);
            // lit is true only for a JSON boolean true, so a string "true" counts as false;
            // alpha_mask and two_sided below follow the same rule.
            bool lit = sc["lit"] is JsonValue lv && lv.TryGetValue<bool>(out bool lb) && lb;
            screen = new ScreenSpec(rect, Num(sc["z"], float.NaN), sc["fit"]?.GetValue<string>() ?? FitContain, back, lit);
        }
        else if (raw["screen"] is not null)
            throw new FormatException("screen は {\"rect\": [x0, y0, x1, y1], \"z\": 奥行, …}");
        bool alphaMask = raw["alpha_mask"] is JsonValue am && am.TryGetValue<bool>(out bool amB) && amB;
        bool twoSided = raw["two_sided"] is JsonValue ts && ts.TryGetValue<bool>(out bool tsB) && tsB;
        // to_meters defaults to NaN, so a missing scale shows up in Validate. AnchorBoxes is
        // always passed as a dictionary here, possibly empty. AlphaMask and TwoSided are init
        // properties outside the positional list, so they are set in the initializer.
        var item = new PropItem(id, version, display, model, texture,
            Num(raw["to_meters"], float.NaN),
            Num(raw["front_yaw_deg"], 0f), sizes, anchors, directory,
            Normal: raw["normal"]?.GetValue<string>(), Specular: raw["specular"]?.GetValue<string>(),
            AnchorBoxes: anchorBoxes, Mount: raw["mount"]?.GetValue<string>(),
            Opening: opening, Door: door, Sounds: sounds, Screen: screen)
        {
            AlphaMask = alphaMask,
            TwoSided = twoSided,
        };
        return item;
    }

    /// <summary>数の値（整数でも小数でも）。数でなければ既定値。</summary>
    private static float Num(JsonNode? n, float fallback)
    {
        // Only JSON values are read; arrays, objects and null give the fallback.
        if (n is not JsonValue v) return fallback;
        // double is tried first, so both 3 and 0.5 read as numbers, while a string such as "3"
        // fails both tries and returns the fallback.
        if (v.TryGetValue<double>(out var dbl)) return (float)dbl;
        return v.TryGetValue<int>(out var i) ? i : fallback;
    }

    /// <summary>3 数の配列を目印の位置に。3 数の配列でなければ null。</summary>
    internal static Vector3? VecOf(JsonNode? n)
        => n is JsonArray a && a.Count == 3
            ? new Vector3(Num(a[0], float.NaN), Num(a[1], float.NaN), Num(a[2], float.NaN))
            : null;

    /// <summary>使えない音（分からない種類・扉でない品目・WAV でない・ファイルが無い・ずれが ±2 秒を超える）を外す。
    /// 外した音は <paramref name="log"/> に書く。外す物が無ければ元の品目をそのまま返す。</summary>
    public static PropItem DropBadSounds(PropItem p, Action<string>? log)
    {
        var sounds = p.Sounds;
        // A null or empty sound table returns the same instance untouched.
        if (sounds is null || sounds.Count <= 0) return p;
        var kept = new Dictionary<string, SoundSpec>(StringComparer.Ordinal);
        // The checks run in order, and only the first failing reason is logged for each sound.
        // Without a door every sound is dropped, whatever its name.
        foreach (var (kind, s) in sounds)
        {
            string? why = null;
            // The file check resolves the name against the item's directory through SoundPath. The
            // offset range is inclusive, so exactly 2 or −2 seconds is kept.
            if (!SoundKinds.Contains(kind))
                why = $"種類「{kind}」は分からない（{string.Join("・", SoundKinds)}）";
            else if (p.Door is null)
                why = "sounds は扉（door）の品目だけ";
            else if (!string.Equals(Path.GetExtension(s.File), ".wav", StringComparison.OrdinalIgnoreCase))
                why = $"WAV でない（{s.File}）";
            else if (!File.Exists(p.SoundPath(kind)))
                why = $"ファイル {s.File} が無い";
            else if (s.OffsetS is < -2d or > 2d)
                why = $"offset_s が {s.OffsetS}（−2〜2 秒）";
            if (why is null) kept[kind] = s;
            else log?.Invoke($"[Prop] 物の品目 {p.Id} の音 {kind} を外す：{why}");
        }
        // kept only ever holds a subset of the entries, so a smaller count means something was
        // dropped. The with expression then copies every other field, including AlphaMask and
        // TwoSided, and replaces only Sounds.
        return kept.Count != sounds.Count ? p with { Sounds = kept } : p;
    }

    /// <summary>品目の決まりを調べ、問題を文で返す（問題が無ければ空）。</summary>
    public static List<string> Validate(PropItem p)
    {
        // Each broken rule adds one message, and one field can add more than one: a missing model
        // file without the .glb extension adds two.
        var probs = new List<string>();
        if (!File.Exists(p.ModelPath)) probs.Add($"形のファイル {p.Model} が無い");
        if (!string.Equals(Path.GetExtension(p.Model), ".glb", StringComparison.OrdinalIgnoreCase))
            probs.Add($"model は .glb（{p.Model}）");
        if (p.Texture is not null && !File.Exists(p.TexturePath!)) probs.Add($"色のファイル {p.Texture} が無い");
        if ((p.Normal is not null || p.Specular is not null) && p.Texture is null)
            probs.Add("normal・specular は texture（色）と一緒に使う");
        foreach (var (label, path, abs) in new[] { ("法線", p.Normal, p.NormalPath), ("鏡面", p.Specular, p.SpecularPath) })
            if (path is not null && !File.Exists(abs)) probs.Add($"{label}のファイル {path} が無い");
        // Written as !(x > 0) so that NaN from a missing to_meters is reported, as well as zero
        // and negatives.
        if (!(p.ToMeters > 0)) probs.Add($"to_meters が {p.ToMeters}（0 より大きい）");
        foreach (var n in SizeNames)
            if (!p.Sizes.TryGetValue(n, out var f)) probs.Add($"sizes に {n} が無い");
            else if (!(f > 0)) probs.Add($"sizes の {n} が {f}（0 より大きい）");
        foreach (var (k, v) in p.Anchors)
        {
            if (!AnchorNames.Contains(k)) probs.Add($"目印「{k}」は分からない（{string.Join("・", AnchorNames)}）");
            // NaN coordinates come from non-numeric array entries in Parse.
            if (float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z)) probs.Add($"目印「{k}」が数でない");
        }
        var mount = p.Mount;
        // Any mount other than wall is reported, and a wall mount also requires an opening block.
        if (mount is not null && mount != MountWall) probs.Add($"mount「{mount}」は分からない（wall だけ）");
        if (p.Mount == MountWall && p.Opening is null) probs.Add("壁に付く物（mount: wall）に opening が無い");
        if (p.Opening is { } op)
        {
            if (op.Kind != OpeningDoor && op.Kind != OpeningWindow && op.Kind != OpeningHang)
                probs.Add($"opening の kind「{op.Kind}」は door・window・hang のどれか");
            // For a hang, beyond already defaults to none in Parse, so only an explicit other
            // value triggers this.
            if (op.Kind == OpeningHang && (p.Door is not null || op.Glass is not null || op.Beyond != BeyondNone))
                probs.Add("壁に掛ける物（kind: hang）に door・glass・beyond（none 以外）は書かない");
            if (op.Beyond != BeyondHall && op.Beyond != BeyondSky && op.Beyond != BeyondNone)
                probs.Add($"opening の beyond「{op.Beyond}」は hall・sky・none のどれか");
            // These ranges are inclusive at both ends, so a sill of exactly 3 m passes.
            if (op.SillM is < 0 or > 3) probs.Add($"opening の sill_m が {op.SillM}（0〜3）");
            if (op.GapM is < 0 or > 0.05f || op.JambM is < 0 or > 0.2f
                || op.CasingM is < 0 or > 0.3f || op.FrameDepthM is < 0 or > 0.5f
                || op.InsetM is < 0 or > 0.2f)
                probs.Add("opening の gap_m・jamb_m・casing_m・frame_depth_m・inset_m が大きすぎるか負");
            if (op.Kind == OpeningDoor && p.Door is null)
                probs.Add("ドア（opening の kind: door）に door（蝶番・開く角度）が無い");
            // glass is an x0, y0, x1, y1 rectangle: [0, 0, 1, 1] passes, while equal or swapped
            // corners fail.
            if (op.Glass is { } gl && !(gl.Z > gl.X && gl.W > gl.Y))
                probs.Add("opening の glass は [x0, y0, x1, y1]（x0 < x1・y0 < y1）");
            if (op.GlassAlpha is < 0 or > 1) probs.Add($"opening の glass_alpha が {op.GlassAlpha}（0〜1）");
        }
        if (p.Door is { } dr)
        {
            if (float.IsNaN(dr.HingeX)) probs.Add("door の hinge_x が無い");
            // thick defaults to NaN, and the !(> 0) form reports both a missing and a non-positive
            // value.
            if (!(dr.ThickGlb > 0)) probs.Add("door の thick（板の厚み、glb の単位）が無い");
            // open_deg must be above 0 and at most 180, and each time must be above 0 and at most
            // 10 seconds.
            if (dr.OpenDeg is <= 0 or > 180 || dr.OpenS is <= 0 or > 10 || dr.CloseS is <= 0 or > 10)
                probs.Add("door の open_deg（0〜180）・open_s・close_s（0〜10 秒）");
        }
        if (p.Screen is { } screen)
        {
            var sr = screen.Rect;
            // A rect that is all NaN because it was missing fails the ordering checks as well.
            if (float.IsNaN(sr.X) || float.IsNaN(sr.Y) || float.IsNaN(sr.Z) || float.IsNaN(sr.W)
                || !(sr.Z > sr.X) || !(sr.W > sr.Y))
                probs.Add("screen の rect は [x0, y0, x1, y1]（x0 < x1・y0 < y1、glb の単位）");
            if (float.IsNaN(screen.Z)) probs.Add("screen の z（面の奥行の位置、glb の単位）が無い");
            // Only contain is accepted here; lit screens and wall-mounted screens are reported
            // just below.
            if (screen.Fit != FitContain)
                probs.Add($"screen の fit「{screen.Fit}」は contain だけ（cover は後の段）");
            if (screen.Lit) probs.Add("screen の lit: true（灯を受ける紙・板）は後の段。P-1 は光る画面（false）だけ");
            if (p.Mount == MountWall) probs.Add("壁に付く画面は P-2 以降（P-1 は床に立てる画面）");
        }
        // AnchorBoxes can be null on items built without Parse, so it is tested first. Each box
        // needs all three sizes positive, and NaN counts as a failure.
        if (p.AnchorBoxes is not null)
            foreach (var (k, v) in p.AnchorBoxes)
                if (!(v.X > 0 && v.Y > 0 && v.Z > 0)) probs.Add($"目印「{k}」の box の大きさは 0 より大きい数");
        return probs;
    }
}
