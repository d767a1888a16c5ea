/*
 * Puts makeup onto a face texture. The texture's RGB is unpacked into one shared linear-float
 * buffer. Each enabled layer, in list order, builds a float mask over a sub-rectangle of the image
 * from one of four sources: region polygons, eyelid landmark lines, a painted square grid, or
 * scattered glitter dots. The mask then drives a colour blend, an HSV tone shift, or a max-write
 * into a separate specular buffer, so later layers blend over the result of earlier ones. Region
 * UVs have v pointing up, so every conversion between pixel rows and UV flips v. At the end the
 * skin is encoded back to sRGB bytes with the original alpha, and a specular image is built only
 * when some gloss or glitter layer targets it.
 */
using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;

namespace NorroRia;

/// <summary>
/// ベースのテクスチャへメイクの層を順に合成する。
///
/// <para>口紅・チーク・目影・眉は<b>ある色を載せる</b>。全体の色味は元の色を HSV で
/// 動かしてリニアで混ぜる。照りとラメは肌へ塗らず、別の絵へ重ねる。
/// 領域の UV は上が原点の画像座標へ写して（v を反転して）扱う。</para>
/// </summary>
public static class MakeupComposer
{
    public const int Version = 1;

    /// <summary>
    /// 顔の皮膚の領域名。外輪郭（face_oval）から唇・目・眉を穴として抜いて組む。
    /// </summary>
    public const string FaceSkinRegion = "face_skin";

    /// <summary>
    /// Regions cut out of face_oval to form face_skin; a name the table cannot resolve is skipped
    /// rather than failing the whole skin region.
    /// </summary>
    private static readonly string[] FaceSkinHoles =
        ["lips_outer", "eye_left", "eye_right", "brow_left", "brow_right"];

    /// <summary>層の種類ごとの既定の領域（設定 <c>regions</c> を置かなかった層向け）。</summary>
    private static readonly Dictionary<string, string[]> DefaultRegions = new(StringComparer.Ordinal)
    {
        ["lipstick"] = ["lips"],
        ["blush"] = ["cheek_left", "cheek_right"],
        ["eyeshadow"] = ["eyeshadow_left", "eyeshadow_right"],
        ["eyebrow"] = ["brow_left", "brow_right"],
        ["overallTone"] = [FaceSkinRegion],
        ["eyeliner"] = ["eye_left", "eye_right"],
        ["underEye"] = ["eye_left", "eye_right"],
        ["gloss"] = ["lips"],
    };

    /// <summary>アイライナーの上瞼側の縁（目のポリゴンの境に沿う点の列）。</summary>
    private static readonly Dictionary<string, int[]> UpperLidLines = new(StringComparer.Ordinal)
    {
        ["eye_right"] = [133, 173, 157, 158, 159, 160, 161, 246, 33],
        ["eye_left"] = [362, 398, 384, 385, 386, 387, 388, 466, 263],
    };

    /// <summary>アイライナーの下瞼側の縁。</summary>
    private static readonly Dictionary<string, int[]> LowerLidLines = new(StringComparer.Ordinal)
    {
        ["eye_right"] = [133, 155, 154, 153, 145, 144, 163, 7, 33],
        ["eye_left"] = [362, 382, 381, 380, 374, 373, 390, 249, 263],
    };

   /// <summary>
   /// 層の種類ごとの既定の除外領域（唇の内側・目・眉）。
   /// </summary>
    private static readonly Dictionary<string, string[]> DefaultExcludes = new(StringComparer.Ordinal)
    {
        ["eyeshadow"] = ["eye_left", "eye_right", "brow_left", "brow_right"],
        ["eyebrow"] = ["eye_left", "eye_right"],
        ["lipstick"] = ["lips_inner"],
        ["gloss"] = ["lips_inner"],
        ["blush"] = ["eye_left", "eye_right"],
    };

   /// <summary>
   /// 天井の帯：目影がこの領域（眉）の下端より上へ出ないようにする。
   /// </summary>
   private static readonly Dictionary<string, string> BandCeiling = new(StringComparer.Ordinal)
   {
       ["eyeshadow_left"] = "brow_left",
       ["eyeshadow_right"] = "brow_right",
   };

   /// <summary>床の帯：目影がこの領域（目）の下端より下へ出ないようにする。
   /// </summary>
   private static readonly Dictionary<string, string> BandFloor = new(StringComparer.Ordinal)
   {
       ["eyeshadow_left"] = "eye_left",
       ["eyeshadow_right"] = "eye_right",
   };

   /// <summary>唇の外周（上側・下側）。口角から口角へ。</summary>
   private static readonly int[] LipOuterUpper =
       [61, 185, 40, 39, 37, 0, 267, 269, 270, 409, 291];
   /// <summary>
   /// Starts and ends on the same two landmarks as LipOuterUpper, so both outlines span corner to
   /// corner; ApplyGlossShape sorts each by u before interpolating along it.
   /// </summary>
   private static readonly int[] LipOuterLower =
       [61, 146, 91, 181, 84, 17, 314, 405, 321, 375, 291];
   /// <summary>唇の内周（上側・下側）。上下の対の中点で唇の中央線をつくる。</summary>
   private static readonly int[] LipInnerUpper =
       [78, 191, 80, 81, 82, 13, 312, 311, 310, 415, 308];
   /// <summary>
   /// Paired element by element with LipInnerUpper through Zip in ApplyGlossShape, so both arrays
   /// must keep the same length and corner-to-corner order.
   /// </summary>
   private static readonly int[] LipInnerLower =
       [78, 95, 88, 178, 87, 14, 317, 402, 318, 324, 308];

    /// <summary>
    /// With no stroke dictionary, every layer of type stroke is reported as not yet drawn and
    /// skipped.
    /// </summary>
    public static Result Compose(
        Image<Rgba32> baseTexture,
        FaceRegionTable table,
        MakeupSetting setting)
        => Compose(baseTexture, table, setting, null);

    /// <summary>
    /// strokes maps a layer Id to a square grid of intensity bytes; only stroke layers read it.
    /// Every layer adds exactly one report, including disabled and skipped layers, so the report
    /// count always equals setting.Layers.Count.
    /// </summary>
    public static Result Compose(
        Image<Rgba32> baseTexture,
        FaceRegionTable table,
        MakeupSetting setting,
        IReadOnlyDictionary<string, byte[]>? strokes)
    {
        // All timings are Stopwatch ticks turned into whole milliseconds by the local ToMs below,
        // which truncates through integer division.
        var totalStart = System.Diagnostics.Stopwatch.GetTimestamp();
        int width = baseTexture.Width;
        int height = baseTexture.Height;
        // Buffers below are sized from this pixel count: four bytes per pixel for packed RGBA and
        // three floats per pixel for linear RGB.
        int count = width * height;

        // 肌はリニア空間で順に塗り重ねる。アルファは元の値をそのまま書き戻す。
        var raw = new byte[count * 4];
        // Packed Rgba32 bytes put channel c of pixel i at i*4+c. raw is kept for the whole call
        // because every apply step reads its alpha to skip nearly transparent pixels.
        baseTexture.CopyPixelDataTo(raw);
        var linear = new float[count * 3];
        // Only RGB goes through the lookup table; alpha stays in raw and is copied back unchanged
        // at the end.
        for (int i = 0; i < count; i++)
        {
            linear[i * 3] = SrgbTable.ByteToLinear[raw[i * 4]];
            linear[i * 3 + 1] = SrgbTable.ByteToLinear[raw[i * 4 + 1]];
            linear[i * 3 + 2] = SrgbTable.ByteToLinear[raw[i * 4 + 2]];
        }

        var reports = new List<LayerReport>();
        // Allocated on the first layer that targets specular, so it stays null when no gloss or
        // glitter layer writes to it, and Result.Specular is then null too.
        float[]? specular = null;
        // Sharpness handed out with the specular image; it stays 0 when nothing targets specular.
        float power = 0f;

        foreach (var layer in setting.Layers)
        {
            var layerStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // Disabled layers still get a report with zero pixels, so they are never counted as
            // applied in the summary.
            if (!layer.Enabled)
            {
                reports.Add(new LayerReport(layer.Id, layer.Type, 0, 0, "切"));
                continue;
            }

            Mask? mask;
            if (layer.Type == "stroke")
            {
                // A missing dictionary, a missing entry and an empty grid all mean nothing has
                // been drawn yet; each is reported and skipped rather than treated as an error.
                if (strokes is null || !strokes.TryGetValue(layer.Id, out var stroke) || stroke.Length == 0)
                {
                    reports.Add(new LayerReport(layer.Id, layer.Type, 0, 0, "まだ何も描かれていない"));
                    continue;
                }
                // Returns null for a grid whose length is not a perfect square or whose cells are
                // all zero; that case falls through to the null check below.
                mask = BuildStrokeMask(stroke, layer, width, height);
            }
            else if (layer.Type == "glitter")
            {
                // Glitter is placed along the lid landmark lines only, so it ignores Regions and
                // the region table; a default MakeupGlitter is used when the layer has none.
                mask = BuildGlitterMask(layer.Glitter ?? new MakeupGlitter(), width, height);
            }
            else if (layer.Type == "eyeliner" || layer.Type == "underEye")
            {
                // まぶたの縁に沿って引く線の層。underEye は下瞼側の縁を使う
                var eyes = layer.Regions.Count > 0 ? layer.Regions.ToArray() : DefaultRegions[layer.Type];
                // DefaultRegions has entries for both line types, so this lookup cannot miss. Eye
                // names with no lid line in the lid dictionaries are skipped inside BuildLineMask.
                mask = BuildLineMask(table, layer, eyes, width, height, layer.Type == "underEye");
            }
            else
            {
                // Explicit Regions take precedence. Otherwise a type with no default gives an
                // empty list, and the layer is skipped with a note that names its type.
                var mainRegions = layer.Regions.Count > 0
                    ? layer.Regions.ToArray()
                    : DefaultRegions.TryGetValue(layer.Type, out var d) ? d : [];
                if (mainRegions.Length == 0)
                {
                    reports.Add(new LayerReport(layer.Id, layer.Type, 0, 0, $"領域が決まらない（種類 {layer.Type}）"));
                    continue;
                }
                // Default excludes apply by type even when the layer lists its own regions; types
                // without an entry exclude nothing.
                var excludes = DefaultExcludes.TryGetValue(layer.Type, out var e) ? e : [];
                // Null when none of the region names resolve in the table. Corner fade and gloss
                // shaping run after this mask's blur and exclusion, so they only scale values that
                // survived.
                mask = BuildMask(table, layer, mainRegions, excludes, width, height);
                // 口角寄りを横方向に薄める
                if (mask is not null && layer.CornerFade is { } fade)
                    ApplyCornerFade(mask, fade, width);
                // 艶は唇の形で重みをかける
                if (mask is not null && layer.Type == "gloss")
                    ApplyGlossShape(mask, layer.Gloss ?? new MakeupGloss(), width, height);
            }

            // Reached whenever a builder returned null: unresolved regions, an unusable stroke
            // grid, no lid lines for the chosen eyes, or no glitter points.
            if (mask is null)
            {
                reports.Add(new LayerReport(layer.Id, layer.Type, 0, 0, "領域が定義表に無い"));
                continue;
            }
            var applyStart = System.Diagnostics.Stopwatch.GetTimestamp();
            int pixels;
            // A gloss layer with no Gloss setting, or with any target other than specular, falls
            // through to ApplyPigment and tints the lips like lipstick.
            if (layer.Type == "gloss" && layer.Gloss is { Target: "specular" } gloss)
            {
                // 照り（specular）は肌へ塗らず、別の絵へ最大値で重ねる。
                specular ??= new float[count * 3];
                // Each specular gloss layer overwrites power, so the last such layer in the list
                // decides the sharpness.
                power = gloss.Power;
                pixels = ApplySpecular(specular, raw, width, mask, layer);
            }
            else if (layer.Type == "glitter" && layer.Glitter is { Target: "specular" } glitter)
            {
                // ラメも照りと同じ絵へ最大値で重ねる。鋭さは照りがまだ決めていないときだけ採る。
                specular ??= new float[count * 3];
                // Glitter sets the sharpness only while it is still 0, so a gloss layer processed
                // earlier keeps its value; a later gloss layer would still overwrite it.
                if (power <= 0) power = glitter.Power;
                pixels = ApplySpecular(specular, raw, width, mask, layer);
            }
            else
            {
                // Only overallTone shifts the existing colour; every other type blends toward its
                // own colour.
                pixels = layer.Type == "overallTone"
                    ? ApplyTone(linear, raw, width, mask, layer)
                    : ApplyPigment(linear, raw, width, mask, layer);
            }

            var layerEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            // pixels is the count the apply step touched. ApplyMs runs from applyStart to
            // layerEnd. MaskMs and BlurMs come from the builder and stay 0 for stroke and glitter
            // masks, which never set them.
            reports.Add(new LayerReport(layer.Id, layer.Type, pixels, ToMs(layerStart, layerEnd), mask.Describe())
            {
                MaskMs = mask.BuildMs,
                BlurMs = mask.BlurMs,
                ApplyMs = ToMs(applyStart, layerEnd),
            });
        }

        // Encodes the linear buffer back to sRGB bytes, so layers that were all skipped give back
        // the base texture's colours.
        var result = new byte[count * 4];
        for (int i = 0; i < count; i++)
        {
            result[i * 4] = SrgbTable.LinearToByte(linear[i * 3]);
            result[i * 4 + 1] = SrgbTable.LinearToByte(linear[i * 3 + 1]);
            result[i * 4 + 2] = SrgbTable.LinearToByte(linear[i * 3 + 2]);
            // Alpha comes straight from the input, so makeup never changes transparency.
            result[i * 4 + 3] = raw[i * 4 + 3];
        }
        var image = Image.LoadPixelData<Rgba32>(result, width, height);
        double totalMs = ToMs(totalStart, System.Diagnostics.Stopwatch.GetTimestamp());
        // Layers that had a mask but touched no pixel, for example because every covered pixel had
        // alpha below 8, are not counted as applied.
        int applied = reports.Count(r => r.Pixels > 0);
        // Truncating tick-to-millisecond conversion. With a 10,000,000 Hz frequency, a
        // 25,000,000-tick span gives 2500.
        long ToMs(long from, long to) => (to - from) * 1000 / System.Diagnostics.Stopwatch.Frequency;

        // 照りの絵（スペキュラー。肌とは別の絵）
        Image<Rgba32>? specularImage = null;
        // Specular values are sRGB colour times mask amount in the 0–1 range, so they are rounded
        // straight to bytes with no transfer curve; alpha is always fully opaque.
        if (specular is not null)
        {
            var s = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                s[i * 4] = ToByte(specular[i * 3]);
                s[i * 4 + 1] = ToByte(specular[i * 3 + 1]);
                s[i * 4 + 2] = ToByte(specular[i * 3 + 2]);
                s[i * 4 + 3] = 255;
            }
            specularImage = Image.LoadPixelData<Rgba32>(s, width, height);
        }

        // The sharpness appears in the summary only when a specular image exists, and is formatted
        // with no decimals.
        string summary = $"メイク合成: {width}×{height}、層 {applied}/{setting.Layers.Count} 枚、{totalMs}ms"
                       + $"（設定「{setting.Name}」）"
                       + (specularImage is null ? "" : $"、スペキュラーの絵あり（鋭さ {power:0}）");
        return new Result(image, reports, summary) { Specular = specularImage, SpecularPower = power };
    }

    /// <summary>
    /// モデルの領域定義から解決済みの領域を作る。face_skin は外輪郭に穴を開けて組む。
    /// </summary>
    private static ResolvedRegion? Resolve(FaceRegionTable table, string name)
    {
        // face_skin is not looked up in the table. It is built from face_oval with the resolvable
        // eye, brow and outer-lip regions attached as holes, and it is null when face_oval itself
        // is missing.
        if (name == FaceSkinRegion)
        {
            // Every call past this branch builds a new ResolvedRegion, so setting Holes and Name
            // on this result leaves no other region changed.
            var skin = Resolve(table, "face_oval");
            if (skin is null) return null;
            var holes = new List<ResolvedRegion>();
            foreach (var h in FaceSkinHoles)
            {
                // Hole names that do not resolve are dropped, leaving the skin with fewer holes.
                if (Resolve(table, h) is { } hr) holes.Add(hr);
            }
            skin.Holes = holes.ToArray();
            skin.Name = FaceSkinRegion;
            return skin;
        }
        // Unknown names give null, and callers drop them.
        if (!table.Regions.TryGetValue(name, out var region)) return null;
        var resolved = new ResolvedRegion { Name = name };
        // A disc needs both its centre and its radius. A disc missing either falls past the ring
        // test into the polygon branch.
        if (region.Kind == "disc" && region.CenterUv is { } c && region.RadiusUv is { } r)
        {
            resolved.IsDisc = true;
            resolved.DiscCenter = c;
            resolved.DiscRadius = r;
            // The box is the circle's square bound. For centre (0.3, 0.6) and radius 0.05 that is
            // u 0.25–0.35 and v 0.55–0.65.
            resolved.MinU = c.X - r; resolved.MaxU = c.X + r;
            resolved.MinV = c.Y - r; resolved.MaxV = c.Y + r;
        }
        else if (region.Kind == "ring" && region.Outer is { } ro && region.Inner is { } ri)
        {
            // Both sides are resolved recursively, and only their Outer polygons are kept; the
            // ring's bounds are those of the outer region.
            var outer = Resolve(table, ro);
            var inner = Resolve(table, ri);
            if (outer is null || inner is null) return null;
            resolved.Outer = outer.Outer;
            resolved.Inner = inner.Outer;
            resolved.MinU = outer.MinU; resolved.MinV = outer.MinV;
            resolved.MaxU = outer.MaxU; resolved.MaxV = outer.MaxV;
        }
        else
        {
            // Ordinary regions take their polygon and bounds from the table's region methods.
            resolved.Outer = region.PolygonUv();
            (resolved.MinU, resolved.MinV, resolved.MaxU, resolved.MaxV) = region.BoundsUv();
        }
        // The centre is the middle of the bounding box, not the polygon centroid; BuildMask uses
        // it as the pivot for offset, scale and rotation.
        resolved.CenterU = (resolved.MinU + resolved.MaxU) / 2;
        resolved.CenterV = (resolved.MinV + resolved.MaxV) / 2;
        return resolved;
    }

    /// <summary>
    /// 点が領域の内側にあるか（disc は<b>円</b>、ring は外周の内側かつ内周の外側、
    /// それ以外はポリゴン。穴は抜く）。
    /// </summary>
    private static bool InsideResolved(ResolvedRegion region, float u, float v)
    {
        // A disc is tested with the squared distance alone, so its Inner and Holes are never
        // consulted.
        if (region.IsDisc)
        {
            float dx = u - region.DiscCenter.X, dy = v - region.DiscCenter.Y;
            return dx * dx + dy * dy <= region.DiscRadius * region.DiscRadius;
        }
        // Inside the outer polygon, outside any inner ring polygon and outside every hole.
        if (!PointInPolygon(region.Outer, u, v)) return false;
        if (region.Inner is { } inner && PointInPolygon(inner, u, v)) return false;
        foreach (var hole in region.Holes)
        {
            // Cheap bounding-box rejection before the recursive hole test.
            if (u < hole.MinU || u > hole.MaxU || v < hole.MinV || v > hole.MaxV) continue;
            // Recursive, so a hole may itself be a disc, a ring or a region with holes.
            if (InsideResolved(hole, u, v)) return false;
        }
        return true;
    }

    /// <summary>
    /// Even-odd ray test: the ray runs from the point toward +u, and each edge that straddles the
    /// horizontal line through v toggles the result when it crosses right of u. For the unit square
    /// and point (0.5, 0.5), only the edge at x = 1 lies right, so the point is inside. An empty
    /// polygon is always outside.
    /// </summary>
    private static bool PointInPolygon(Vector2[] polygon, float u, float v)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if ((polygon[i].Y > v) != (polygon[j].Y > v))
            {
                // The straddle test above guarantees the two Y values differ, so this division is
                // never by zero.
                float x = polygon[i].X + (v - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X);
                if (u < x) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// 描いた線（正方グリッドの強さ）からマスクをつくる。各画素は覆うグリッドのセルの
    /// 最大値を取り、Feather に応じて箱ぼかしを三回かける。色はここでは乗せない。
    /// </summary>
    private static Mask? BuildStrokeMask(byte[] stroke, MakeupLayer layer, int width, int height)
    {
        // The grid side is the rounded square root, and any length that is not an exact square is
        // rejected. 4096 bytes gives 64×64; 4000 rounds to 63, and 3969 ≠ 4000 gives null.
        int gside = (int)Math.Round(Math.Sqrt(stroke.Length));
        if (gside * gside != stroke.Length || gside <= 0) return null;
        int gw = gside, gh = gside;

        // 線の範囲（ぼかしで広がる分を余白として含めて取る）
        int minI = gw, maxI = -1, minJ = gh, maxJ = -1;
        // Finds the grid cells with any nonzero value, so only the drawn area and its margin are
        // scanned at image resolution.
        for (int j = 0; j < gh; j++)
            for (int i = 0; i < gw; i++)
                if (stroke[j * gw + i] != 0)
                {
                    if (i < minI) minI = i; if (i > maxI) maxI = i;
                    if (j < minJ) minJ = j; if (j > maxJ) maxJ = j;
                }
        // An all-zero grid leaves maxI at -1, so there is nothing to draw.
        if (maxI < minI || maxJ < minJ) return null;

        // Feather is measured on a 1024-wide texture and scaled to this width. Feather 12 on 2048
        // pixels gives 24, which gives pass 8 and margin 26; three box passes of radius 8 spread
        // 24 pixels, plus 2 of slack.
        float feather = layer.Feather * width / 1024f;
        int pass = Math.Max(0, (int)Math.Round(feather / 3));
        int margin = pass * 3 + 2;
        // Cell edges map to pixels with floor on the low side and ceiling on the high side, then
        // widen by the margin and clamp to the image.
        int x0 = Math.Max(0, (int)((float)minI / gw * width) - margin);
        int x1 = Math.Min(width - 1, (int)Math.Ceiling((float)(maxI + 1) / gw * width) + margin);
        int y0 = Math.Max(0, (int)((float)minJ / gh * height) - margin);
        int y1 = Math.Min(height - 1, (int)Math.Ceiling((float)(maxJ + 1) / gh * height) + margin);
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        if (bw <= 0 || bh <= 0) return null;

        // 画像の範囲だけなめる
        var values = new float[bw * bh];
        int count = 0;
        // Each pixel takes the maximum of every grid cell its span overlaps. With a 512-wide image
        // over a 1024 grid, pixel i covers cells 2i and 2i+1; with a larger image, several pixels
        // share one cell.
        for (int j = 0; j < bh; j++)
        {
            for (int i = 0; i < bw; i++)
            {
                float u0 = (x0 + i) / (float)width, u1 = (x0 + i + 1) / (float)width;
                float v0 = (y0 + j) / (float)height, v1 = (y0 + j + 1) / (float)height;
                int gi0 = Math.Clamp((int)(u0 * gw), 0, gw - 1);
                int gi1 = Math.Clamp((int)Math.Ceiling(u1 * gw) - 1, gi0, gw - 1);
                int gj0 = Math.Clamp((int)(v0 * gh), 0, gh - 1);
                int gj1 = Math.Clamp((int)Math.Ceiling(v1 * gh) - 1, gj0, gh - 1);
                byte best = 0;
                for (int gj = gj0; gj <= gj1; gj++)
                    for (int gi = gi0; gi <= gi1; gi++)
                    {
                        byte v = stroke[gj * gw + gi];
                        if (v > best) best = v;
                    }
                // Zero pixels keep their zero and are not counted.
                if (best == 0) continue;
                values[j * bw + i] = best / 255f;
                count++;
            }
        }
        // The count is taken before blurring, so the report gives the painted pixels, not the
        // wider blurred footprint.
        if (pass > 0)
            for (int k = 0; k < 3; k++) BoxBlur(values, bw, bh, pass);
        return new Mask(x0, y0, bw, bh, values, ["stroke"], [count]);
    }

    /// <summary>
    /// まぶたの縁に沿って引く線のマスク。線は縁の点の列（と Extend による延長）をたどり、
    /// 目の領域の内側には載せない。
    /// </summary>
    private static Mask? BuildLineMask(
        FaceRegionTable table, MakeupLayer layer, string[] eyes,
        int width, int height, bool lower = false)
    {
        // Truncating tick-to-millisecond conversion, like the one in Compose.
        long Ms(long from, long to) => (to - from) * 1000 / System.Diagnostics.Stopwatch.Frequency;
        var sourceOf = lower ? LowerLidLines : UpperLidLines;
        var shape = layer.Line ?? new MakeupLine();
        // Width and feather are given for a 1024-wide texture and scaled here.
        float scale = width / 1024f;     // 1024幅を基準にした倍率
        // 各目の線（ピクセル座標の点列と弧長パラメーター）
        var linesList = new List<(float[] cx, float[] cy, float[] s, int side, float w)>();
        var resolved = new List<ResolvedRegion>();
        var used = new List<string>();
        // Bounds start inverted so the first point sets them.
        float bx0 = width, bx1 = 0, by0 = height, by1 = 0;
        foreach (string eye in eyes)
        {
            if (!sourceOf.TryGetValue(eye, out var idx)) continue;
            // The eye region is only used to keep the line off the eyeball; if it does not
            // resolve, the line is still drawn with no interior cut out.
            if (Resolve(table, eye) is { } region) resolved.Add(region);
            // One extra point is kept for the extension tip when Extend is positive.
            int n = idx.Length + (shape.Extend > 0 ? 1 : 0);
            var lx = new float[n]; var ly = new float[n];
            for (int i = 0; i < idx.Length; i++)
            {
                FaceMeshUvTable.TryGetUv(idx[i], out float u, out float v);
                lx[i] = u * width;
                // Flips UV v into top-origin pixel rows, so smaller y is higher on the face.
                ly[i] = (1f - v) * height;  // 素のピクセル座標、上が原点
            }
            var s = new float[n];
            float len = 0;
            // Cumulative segment lengths in pixels, with s[0] left at 0.
            for (int i = 1; i < idx.Length; i++)
            {
                float dx = lx[i] - lx[i - 1], dy = ly[i] - ly[i - 1];
                len += MathF.Sqrt(dx * dx + dy * dy);
                s[i] = len;
            }
            for (int i = 1; i < idx.Length; i++) s[i] /= len;   // 0-1 の弧長パラメーター
            int last = idx.Length - 1;
            // The extension continues from the last lid point, and its horizontal direction
            // follows the first-to-last vector. For first (100,200), last (160,190), Extend 0.5
            // and LiftDeg 20, the length is 60.83×0.5 ≈ 30.4 and the tip is ≈ (188.6, 179.6).
            if (shape.Extend > 0)
            {
                // 終点の先へ、始点から終点への長さ×Extend だけ LiftDeg の角度で伸ばす
                float txv = lx[last] - lx[0], tyv = ly[last] - ly[0];
                float baseLen = MathF.Sqrt(txv * txv + tyv * tyv) * shape.Extend;
                float side = txv >= 0 ? 1f : -1f;   // 外眼角が右の目もあれば左もある
                float angle = shape.LiftDeg * MathF.PI / 180f;
                lx[n - 1] = lx[last] + side * baseLen * MathF.Cos(angle);
                ly[n - 1] = ly[last] - baseLen * MathF.Sin(angle);
                // The tip's parameter exceeds 1 by its length relative to the lid line;
                // ProfileScale tapers the width to zero across this part.
                s[n - 1] = 1f + baseLen / len;
            }
            linesList.Add((lx, ly, s, lower ? -1 : 1, shape.Width * scale));
            used.Add(eye);
            for (int i = 0; i < n; i++)
            {
                bx0 = MathF.Min(bx0, lx[i]); bx1 = MathF.Max(bx1, lx[i]);
                by0 = MathF.Min(by0, ly[i]); by1 = MathF.Max(by1, ly[i]);
            }
        }
        // None of the chosen eyes has a lid line.
        if (linesList.Count == 0) return null;
        // 線の範囲に、最大の太さとぼかしの分の余白を足す
        float feather = layer.Feather * scale;
        int pass = Math.Max(0, (int)Math.Round(feather / 3));
        // Width can grow to the larger of the two end scales but is never treated as less than 1×,
        // so the margin covers the widest part, three blur passes and 2 pixels of slack.
        float extent = MathF.Max(1, MathF.Max(shape.OuterScale, shape.InnerScale));
        float halfMax = shape.Width * scale * extent;
        int margin = (int)MathF.Ceiling(halfMax) + pass * 3 + 2;
        int x0 = Math.Max(0, (int)MathF.Floor(bx0) - margin);
        int x1 = Math.Min(width - 1, (int)MathF.Ceiling(bx1) + margin);
        int y0 = Math.Max(0, (int)MathF.Floor(by0) - margin);
        int y1 = Math.Min(height - 1, (int)MathF.Ceiling(by1) + margin);
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        if (bw <= 0 || bh <= 0) return null;

        var maskStart = System.Diagnostics.Stopwatch.GetTimestamp();
        var values = new float[bw * bh];
        // Marks eyeball pixels so they can be zeroed after the blur.
        var inside = new bool[bw * bh];
        var counts = new int[linesList.Count];
        for (int j = 0; j < bh; j++)
        {
            for (int i = 0; i < bw; i++)
            {
                int idx0 = j * bw + i;
                // Pixel centre to UV, flipping v back to up-positive for the region tests.
                float u = (x0 + i + 0.5f) / width, v = 1f - (y0 + j + 0.5f) / height;
                foreach (var r in resolved)
                {
                    if (u < r.MinU || u > r.MaxU || v < r.MinV || v > r.MaxV) continue;
                    if (!InsideResolved(r, u, v)) continue;
                    inside[idx0] = true;
                    break;
                }
                // Eye interior pixels get no line coverage at all.
                if (inside[idx0]) continue;
                // 画素を3×3に分けて線に掛かる割合を取る
                int hit = 0, hitIdx = -1;
                // 3×3 supersampling gives coverage in ninths; 5 hits gives 0.556. Each sub-sample
                // counts once even if several lines contain it, and the pixel's count goes to the
                // last line that hit.
                for (int sj = 0; sj < 3; sj++)
                    for (int si = 0; si < 3; si++)
                    {
                        // Sub-samples sit at 1/6, 1/2 and 5/6 of the pixel, in the same pixel
                        // space as the line points.
                        float px = x0 + i + (si + 0.5f) / 3f, py = y0 + j + (sj + 0.5f) / 3f;
                        for (int k = 0; k < linesList.Count; k++)
                        {
                            if (OnLine(linesList[k], shape, px, py))
                            {
                                hit++; hitIdx = k; break;
                            }
                        }
                    }
                if (hit == 0) continue;
                values[idx0] = hit / 9f;
                counts[hitIdx]++;
            }
        }
        var blurStart = System.Diagnostics.Stopwatch.GetTimestamp();
        if (pass > 0)
            for (int k = 0; k < 3; k++) BoxBlur(values, bw, bh, pass);
        // Zeroing after the blur removes what the blur spread back into the eye, so the line stops
        // sharply at the lid edge.
        for (int k = 0; k < values.Length; k++)
            if (inside[k]) values[k] = 0;
        var blurEnd = System.Diagnostics.Stopwatch.GetTimestamp();
        return new Mask(x0, y0, bw, bh, values, used.ToArray(), counts) { BuildMs = Ms(maskStart, blurStart), BlurMs = Ms(blurStart, blurEnd) };
    }

    /// <summary>点が線の太さの内側にあるか。線分ごとに最寄りの点との距離を見て、
    /// まぶたの外側の側だけを取る。太さは弧長の位置で <see cref="WidthScale"/> をかける。</summary>
    private static bool OnLine((float[] cx, float[] cy, float[] s, int side, float w) line,
        MakeupLine shape, float qx, float qy)
    {
        // Tests each segment; the first segment whose width contains the point returns true.
        float[] cx = line.cx, cy = line.cy, s = line.s;
        for (int i = 1; i < cx.Length; i++)
        {
            float ax = cx[i - 1], ay = cy[i - 1], bx = cx[i], by = cy[i];
            float abx = bx - ax, aby = by - ay, len2 = abx * abx + aby * aby;
            if (len2 <= 1e-12f) continue;
            // Projection onto the segment is clamped to its ends, so the distance near an end is
            // to the endpoint, giving round caps.
            float t = Math.Clamp(((qx - ax) * abx + (qy - ay) * aby) / len2, 0, 1);
            float px = ax + t * abx, py = ay + t * aby;
            float dx = qx - px, dy = qy - py;
            // 外側の向き（上瞼は上、下瞼は下）
            float nx = aby, ny = -abx;
            if (ny > 0) { nx = -nx; ny = -ny; }
            if (line.side < 0) { nx = -nx; ny = -ny; }
            // Points on the eyeball side of the segment are rejected, so the line only grows
            // outward from the lid edge.
            if (dx * nx + dy * ny < 0) continue;
            // The point's arc parameter is interpolated along the segment, so width changes
            // smoothly along the lid.
            float along = s[i - 1] + t * (s[i] - s[i - 1]);
            float half = line.w * WidthScale(shape, along, s[s.Length - 1]);
            if (dx * dx + dy * dy <= half * half) return true;
        }
        return false;
    }

    /// <summary>線の太さの倍率。Start–End の外は0、両端は滑らかに細める。</summary>
    private static float WidthScale(MakeupLine shape, float t, float tipT)
    {
        // Smoothstep on the 0–1 range; it has zero slope at both ends.
        static float Smooth(float x) { x = Math.Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
        // When Start or End trims the line, width is zero outside the trimmed span, and each end
        // fades in over a quarter of its length. With Start 0.2 and End 0.8, fadeLen is 0.15 and t
        // = 0.275 gets half width. Because End < 1, the extension beyond 1 is then always cut.
        if (shape.Start > 0 || shape.End < 1)
        {
            if (t <= shape.Start || t >= shape.End) return 0;
            float fadeLen = 0.25f * (shape.End - shape.Start);
            return Smooth((t - shape.Start) / fadeLen)
                 * Smooth((shape.End - t) / fadeLen)
                 * ProfileScale(shape, t, tipT);
        }
        return ProfileScale(shape, t, tipT);
    }

    /// <summary>線の太さの形。前半は InnerScale から1へ、後半は1から OuterScale へ、
    /// 延長部は先端へ向けて0へ細める。</summary>
    private static float ProfileScale(MakeupLine shape, float t, float tipT)
    {
        // Parameter 0 to 0.5 eases from InnerScale up to 1. InnerScale 0.3 at t = 0.25 gives 0.65.
        if (t <= 0.5f)
        {
            float p = t / 0.5f;
            p = p * p * (3 - 2 * p);    // ease
            return shape.InnerScale + (1 - shape.InnerScale) * p;
        }
        // 0.5 to 1 moves linearly to OuterScale; OuterScale 1.5 at t = 0.75 gives 1.25.
        if (t <= 1f) return 1f + (shape.OuterScale - 1f) * ((t - 0.5f) / 0.5f);
        // The extension tapers linearly from OuterScale at 1 to 0 at the tip. With tipT 1.5 and
        // OuterScale 1.5, t = 1.25 gives 0.75.
        return tipT > 1f ? shape.OuterScale * MathF.Max(0f, (tipT - t) / (tipT - 1f)) : 0f;
    }

    /// <summary>
    /// 口角（61・291）の間の幅に対する位置で、口角寄りを横方向に薄める。
    /// </summary>
    private static void ApplyCornerFade(Mask mask, MakeupCornerFade fade, int width)
    {
        // Only the u of the two mouth-corner landmarks is used, so the fade is purely horizontal.
        FaceMeshUvTable.TryGetUv(61, out float leftU, out _);
        FaceMeshUvTable.TryGetUv(291, out float rightU, out _);
        float cornerDistance = MathF.Abs(rightU - leftU);
        // A zero corner distance or a non-positive width leaves the mask unchanged.
        if (cornerDistance <= 1e-6f || fade.Width <= 0f) return;
        float minU = MathF.Min(leftU, rightU), maxU = MathF.Max(leftU, rightU);
        for (int i = 0; i < mask.Width; i++)
        {
            // 位置は UV で取る
            float u = (mask.X0 + i + 0.5f) / width;
            // Distance to the nearer corner as a fraction of corner spacing, over fade.Width.
            // Corners 0.40 and 0.60, Width 0.25 and u 0.42 give 0.4, smoothstep 0.352, and with
            // Min 0.3 an amount of 0.546. Outside the corners t clamps to 0, leaving fade.Min.
            float t = MathF.Min(u - minU, maxU - u) / cornerDistance / fade.Width;
            t = Math.Clamp(t, 0f, 1f);
            t = t * t * (3 - 2 * t);    // smoothstep
            float amount = fade.Min + (1f - fade.Min) * t;
            // Scales whole columns; rows do not matter.
            for (int j = 0; j < mask.Height; j++) mask.Values[j * mask.Width + i] *= amount;
        }
    }

    /// <summary>
    /// Piecewise-linear v at u along points sorted by u; beyond either end it holds the end value.
    /// A zero-width span returns the left point's v.
    /// </summary>
    private static float PolylineV(float[] us, float[] vs, float u)
    {
        if (u <= us[0]) return vs[0];
        for (int i = 1; i < us.Length; i++)
        {
            if (u <= us[i])
            {
                float span = us[i] - us[i - 1];
                float f = span > 1e-6f ? (u - us[i - 1]) / span : 0f;
                return vs[i - 1] + (vs[i] - vs[i - 1]) * f;
            }
        }
        return vs[^1];
    }

    /// <summary>
    /// PolylineV needs ascending u, so points are sorted first; OrderBy is stable for equal u.
    /// </summary>
    private static (float[] us, float[] vs) LinePoints(IEnumerable<(float u, float v)> points)
    {
        var ordered = points.OrderBy(p => p.u).ToArray();
        return (ordered.Select(p => p.u).ToArray(), ordered.Select(p => p.v).ToArray());
    }

    /// <summary>
    /// Returns UV with v up, not flipped.
    /// </summary>
    private static (float u, float v) Uv(int landmark)
    {
        FaceMeshUvTable.TryGetUv(landmark, out float u, out float v);
        return (u, v);
    }

    /// <summary>
    /// 艶（gloss）の形をかける。唇の中央から横へ離れるほど薄め、上下は唇の中央線から
    /// 外周までの深さで形を決める。</summary>
   private static void ApplyGlossShape(Mask mask, MakeupGloss gloss, int width, int height)
   {
       // The two mouth-corner u values; minU is their midpoint, the centre the horizontal falloff
       // is measured from, and halfW is half the corner spacing times gloss.Width.
       float centerU = Uv(61).u, cornerAU = Uv(291).u;
       float cornerDistance = MathF.Abs(cornerAU - centerU);
       float halfW = cornerDistance * gloss.Width * 0.5f;
       // A zero spacing, width or height leaves the mask unchanged.
       if (cornerDistance <= 1e-6f || halfW <= 1e-6f || gloss.Height <= 1e-6f) return;
       float minU = (centerU + cornerAU) * 0.5f;
       var upperOuter = LinePoints(LipOuterUpper.Select(Uv));
       var lowerOuter = LinePoints(LipOuterLower.Select(Uv));
       // 唇の中央線（内周の上下の中点と両口角）
       var mid = LinePoints(LipInnerUpper.Zip(LipInnerLower,
           (a, b) => { var A = Uv(a); var B = Uv(b); return ((A.u + B.u) * 0.5f, (A.v + B.v) * 0.5f); })
           .Append(Uv(61)).Append(Uv(291)));
       for (int i = 0; i < mask.Width; i++)
       {
           float u = (mask.X0 + i + 0.5f) / width;
           // Full strength within half of halfW from the centre, falling to zero at 1.5×halfW.
           // With halfW 0.1, a pixel 0.08 out gives 0.3, smoothstep 0.216, and along 0.784.
           float along = Math.Clamp((MathF.Abs(u - minU) / halfW - 0.5f) / 1f, 0f, 1f);
           along = 1f - along * along * (3 - 2 * along); // 中央から横へ離れるほど薄める
           if (along <= 0)
           {
               // Columns past the falloff are cleared outright.
               for (int j = 0; j < mask.Height; j++) mask.Values[j * mask.Width + i] = 0;
               continue;
           }
           // The mid-line, the upper outline and the lower outline at this column, all in
           // up-positive v.
           float mV = PolylineV(mid.us, mid.vs, u);
           float topV = PolylineV(upperOuter.us, upperOuter.vs, u);
           float botV = PolylineV(lowerOuter.us, lowerOuter.vs, u);
           for (int j = 0; j < mask.Height; j++)
           {
               int k = j * mask.Width + i;
               // Only pixels left nonzero by the region mask are shaped.
               if (mask.Values[k] <= 0) continue;
               float v = 1f - (mask.Y0 + j + 0.5f) / height;
               float depth, upper;
               // Below the mid-line, depth runs from 0 at the mid-line to 1 at the lower outline,
               // at full strength. Above it, depth runs to the upper outline, scaled by
               // gloss.Upper. A collapsed span counts as depth 1.
               if (v <= mV)
               {
                   float span = mV - botV;
                   depth = span > 1e-6f ? (mV - v) / span : 1f;
                   upper = 1f;
               }
               else
               {
                   float span = topV - mV;
                   depth = span > 1e-6f ? (v - mV) / span : 1f;
                   upper = gloss.Upper;
               }
               // 深さ Center を芯に、Height の幅で艶をかける
               float core = (depth - gloss.Center) / gloss.Height;
               float lip = MathF.Max(0f, 1f - core * core);
               // Multiplies into the existing value, so corner fade and blur edges carry through.
               mask.Values[k] *= along * lip * upper;
           }
       }
   }

    private static Mask? BuildGlitterMask(MakeupGlitter glitter, int width, int height)
    {
        // Radius and offsets are given for a 1024-wide texture.
        float scale = width / 1024f;
        var points = new List<(float u, float v, float alpha, float r)>();
        int seedOffset = 0;
        foreach (string eye in new[] { "eye_right", "eye_left" })
        {
            // Each eye gets its own generator seeded from glitter.Seed and its position in the
            // loop, so the same Seed always scatters the same dots.
            var rng = new Random(glitter.Seed * 7919 + seedOffset++ * 104729);
            // Each tuple holds the lid table, dot count, arc range start and end, offset range
            // from and to, vertical direction (-1 up for the upper lid, +1 down for the lower) and
            // vertical squash. The lower lid uses a fixed arc range, a fixed offset range and no
            // squash.
            foreach (var set in new[]{ (UpperLidLines, glitter.Upper, 0.30f, 0.70f, glitter.UpperFrom, glitter.UpperTo, -1f, MathF.Max(1f, glitter.UpperSquash)),(LowerLidLines, glitter.Under, 0.35f, 0.65f, 4f, 10f, 1f, 1f) })
            {
                // A zero count or an eye with no lid line adds nothing.
                if (set.Item2 <= 0 || !set.Item1.TryGetValue(eye, out var idx)) continue;
                var us = new float[idx.Length]; var vs = new float[idx.Length]; var ss = new float[idx.Length];
                float total;
                // Lid points in top-origin pixels, with cumulative arc length in ss.
                for (int i = 0; i < idx.Length; i++)
                {
                    FaceMeshUvTable.TryGetUv(idx[i], out float u, out float v);
                    us[i] = u * width; vs[i] = (1f - v) * height;
                    if (i > 0) ss[i] = ss[i - 1] + MathF.Sqrt((us[i] - us[i-1])*(us[i]-us[i-1]) + (vs[i] - vs[i-1])*(vs[i]-vs[i-1]));
                }
                total = ss[^1];
                for (int n = 0; n < set.Item2; n++)
                {
                    // Stratified placement: dot n falls in the n-th equal slice of the arc range,
                    // jittered inside it. With Upper 4 over 0.30–0.70, n = 2 and jitter 0.5 lands
                    // at 0.55 of the lid length.
                    float at = (set.Item3 + (set.Item4 - set.Item3) * (n + (float)rng.NextDouble()) / set.Item2) * total;
                    int seg = 1;
                    while (seg < ss.Length - 1 && ss[seg] < at) seg++;
                    float f = (at - ss[seg - 1]) / MathF.Max(1e-6f, ss[seg] - ss[seg - 1]);
                    float x = us[seg - 1] + (us[seg] - us[seg - 1]) * f;
                    float y = vs[seg - 1] + (vs[seg] - vs[seg - 1]) * f;
                    float sizeSource = set.Item5 + (set.Item6 - set.Item5) * (float)rng.NextDouble();
                    float squash = set.Item8;
                    // Moves the dot off the lid by a random offset in its range, up for the upper
                    // lid; its brightness is 0.6–1, and the squash is stored in the r slot.
                    points.Add((x, y + set.Item7 * sizeSource * scale, 0.6f + 0.4f * (float)rng.NextDouble(), squash));
                }
            }
        }
        // No dots placed on either eye.
        if (points.Count == 0) return null;
        // Falloff runs from full at 0.6×radius to zero at 1.4×radius, so the margin covers
        // 1.4×radius plus one pixel.
        float radius = MathF.Max(0.5f, glitter.Radius * scale);
        int margin = (int)MathF.Ceiling(radius * 1.4f) + 1;
        int x0 = Math.Max(0, (int)MathF.Floor(points.Min(p => p.u)) - margin);
        int y0 = Math.Max(0, (int)MathF.Floor(points.Min(p => p.v)) - margin);
        int x1 = Math.Min(width - 1, (int)MathF.Ceiling(points.Max(p => p.u)) + margin);
        int y1 = Math.Min(height - 1, (int)MathF.Ceiling(points.Max(p => p.v)) + margin);
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        var values = new float[bw * bh];
        foreach (var p in points)
        {
            // Each dot only visits pixels within the margin of its centre, clipped to the mask.
            for (int j = Math.Max(0, (int)(p.v - margin) - y0); j <= Math.Min(bh - 1, (int)(p.v + margin) - y0); j++)
            for (int i = Math.Max(0, (int)(p.u - margin) - x0); i <= Math.Min(bw - 1, (int)(p.u + margin) - x0); i++)
            {
                // Multiplying dy by the squash makes upper-lid dots flatter when the squash is
                // above 1.
                float dx = x0 + i + .5f - p.u, dy = (y0 + j + .5f - p.v) * p.r;
                float edge = Math.Clamp((MathF.Sqrt(dx * dx + dy * dy) / radius - .6f) / .8f, 0, 1);
                float alpha = p.alpha * (1 - edge * edge * (3 - 2 * edge));
                int k = j * bw + i;
                // Overlapping dots keep the brighter value instead of adding up.
                if (alpha > values[k]) values[k] = alpha;
            }
        }
        return new Mask(x0, y0, bw, bh, values, ["glitter"], [points.Count]);
    }

    private static int ApplySpecular(float[] specular, byte[] pixels, int width, Mask mask, MakeupLayer layer)
    {
        // Defaults to white; the colour stays in sRGB because the specular buffer is written out
        // without a transfer curve.
        var color = layer.ColorSrgb() ?? (1f, 1f, 1f);
        int touched = 0;
        for (int j = 0; j < mask.Height; j++)
        {
            for (int i = 0; i < mask.Width; i++)
            {
                float amount = mask.Values[j * mask.Width + i] * layer.Opacity;
                // Tiny amounts and nearly transparent texels are skipped, matching the pigment and
                // tone paths.
                if (amount <= 0.002f) continue;
                int p = (mask.Y0 + j) * width + mask.X0 + i;
                if (pixels[p * 4 + 3] < 8) continue;
                // Max, not blend, so gloss and glitter layers can share the buffer in any order.
                specular[p * 3] = MathF.Max(specular[p * 3], color.Item1 * amount);
                specular[p * 3 + 1] = MathF.Max(specular[p * 3 + 1], color.Item2 * amount);
                specular[p * 3 + 2] = MathF.Max(specular[p * 3 + 2], color.Item3 * amount);
                touched++;
            }
        }
        return touched;
    }

    /// <summary>
    /// 領域の和から、除外領域と帯の外側を抜いたマスクをつくる（平行移動・回転・拡大つき）。
    /// Feather に応じて箱ぼかしをかけ、ぼかした後も抜いた画素は0に戻す。</summary>
    private static Mask? BuildMask(
        FaceRegionTable table, MakeupLayer layer,
        string[] regions, string[] excludes,
        int width, int height)
    {
        // Unresolved names are dropped, and a layer whose names all fail gives null.
        var resolved = new List<ResolvedRegion>();
        foreach (string name in regions)
        {
            if (Resolve(table, name) is { } r) resolved.Add(r);
        }
        if (resolved.Count == 0) return null;
        var excludeList = new List<ResolvedRegion>();
        foreach (string name in excludes)
        {
            if (Resolve(table, name) is { } r) excludeList.Add(r);
        }
        // 天井の帯：このポリゴンの下端より上には置かない
        var floors = new List<Vector2[]>();
        foreach (string r in regions)
            if (BandCeiling.TryGetValue(r, out var floor) && Resolve(table, floor) is { Outer.Length: > 0 } fr) floors.Add(fr.Outer);
        // 床の帯：このポリゴンの下端より下には置かない
        var caps = new List<Vector2[]>();
        // Eye polygons from BandFloor, cutting everything below the eye's lowest edge.
        foreach (string r in regions)
            if (BandFloor.TryGetValue(r, out var cap) && Resolve(table, cap) is { Outer.Length: > 0 } cr) caps.Add(cr.Outer);

        // 平行移動・回転・拡大
        float offsetU = layer.Offset is { Length: >= 2 } o ? o[0] : 0f;
        float offsetV = layer.Offset is { Length: >= 2 } o2 ? o2[1] : 0f;
        float scaleU = layer.Scale is { Length: >= 2 } s && s[0] > 0 ? s[0] : 1f;
        float scaleV = layer.Scale is { Length: >= 2 } s2 && s2[1] > 0 ? s2[1] : 1f;
        // With no transform, the per-pixel inverse mapping below is skipped.
        bool hasTransform = offsetU != 0 || offsetV != 0 || scaleU != 1 || scaleV != 1 || layer.Rotate != 0;
        float[] cosA = new float[resolved.Count], sinA = new float[resolved.Count];
        const float Deg = MathF.PI / 180f;
        // 領域の点 → 領域ごとの中心の周りで変換した点
        float ToU(int k, ResolvedRegion t, float pu, float pv)
        {
            // Forward transform used only for bounds: scale about the region centre in pixel
            // units, rotate, then offset in UV. Rotating in pixels keeps a non-square texture from
            // skewing the shape.
            float du = (pu - t.CenterU) * scaleU * width, dv = (pv - t.CenterV) * scaleV * height;
            return t.CenterU + offsetU + (du * cosA[k] - dv * sinA[k]) / width;
        }
        // Same transform for v; it must stay the exact inverse of the per-pixel mapping below.
        float ToV(int k, ResolvedRegion t, float pu, float pv)
        {
            float du = (pu - t.CenterU) * scaleU * width, dv = (pv - t.CenterV) * scaleV * height;
            return t.CenterV + offsetV + (du * sinA[k] + dv * cosA[k]) / height;
        }
        // Mirror axis for rotation: the centre of face_oval when rotating, otherwise 0.5, where
        // the zero angle makes it irrelevant.
        float mid = layer.Rotate != 0 && Resolve(table, "face_oval") is { } ov ? ov.CenterU : 0.5f;
        for (int k = 0; k < resolved.Count; k++)
        {
            // 顔の中心より左右どちら側かで回転の向きを鏡にする
            float sgn = resolved[k].CenterU < mid ? -1f : 1f;
            // Regions left of the axis get the negated angle, so Rotate 10 turns the left cheek by
            // −10° and the right by +10°, tilting the pair symmetrically.
            float rad = sgn * layer.Rotate * Deg;
            cosA[k] = MathF.Cos(rad);
            sinA[k] = MathF.Sin(rad);
        }

        // One name per resolved region, matched index for index with counts for the report.
        var unionRegions = resolved.Select(t => t.Name).ToArray();

        long Ms(long from, long to) => (to - from) * 1000 / System.Diagnostics.Stopwatch.Frequency;

        // Feather in 1024-wide units; three passes of radius pass spread about 3×pass pixels, so
        // the margin covers that plus 2.
        float feather = layer.Feather * width / 1024f;
        int pass = Math.Max(0, (int)Math.Round(feather / 3));
        int margin = pass * 3 + 2;

        // 置く範囲は変換後の全領域の外接矩形（各領域の外接矩形の四隅を変換して求める）
        float minU = 1, minV = 1, maxU = 0, maxV = 0;
        // Transforms the four corners of each region's box and takes their union, so rotated
        // regions still fit inside the scanned rectangle.
        for (int k = 0; k < resolved.Count; k++)
        {
            var r = resolved[k];
            foreach (var (pu, pv) in new[] { (r.MinU, r.MinV), (r.MaxU, r.MinV), (r.MinU, r.MaxV), (r.MaxU, r.MaxV) })
            {
                float tu = ToU(k, r, pu, pv), tv = ToV(k, r, pu, pv);
                minU = MathF.Min(minU, tu); maxU = MathF.Max(maxU, tu);
                minV = MathF.Min(minV, tv); maxV = MathF.Max(maxV, tv);
            }
        }
        // Rows come from flipped v: maxV 0.7 on a 1000-tall texture starts at row 300.
        int x0 = Math.Max(0, (int)MathF.Floor(minU * width) - margin);
        int x1 = Math.Min(width - 1, (int)MathF.Ceiling(maxU * width) + margin);
        int y0 = Math.Max(0, (int)MathF.Floor((1f - maxV) * height) - margin);
        int y1 = Math.Min(height - 1, (int)MathF.Ceiling((1f - minV) * height) + margin);
        // A transform pushed everything outside the image.
        if (x1 < x0 || y1 < y0) return null;

        var maskStartTs = System.Diagnostics.Stopwatch.GetTimestamp();
        int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
        var values = new float[bw * bh];
        // Despite its name, this marks pixels removed by exclude regions or bands, so they can be
        // cleared after the blur.
        var insideUnion = new bool[bw * bh];
        var counts = new int[resolved.Count];
        for (int j = 0; j < bh; j++)
        {
            for (int i = 0; i < bw; i++)
            {
                int idx = j * bw + i;
                // Pixel centre in up-positive UV.
                float u = (x0 + i + 0.5f) / width, v = 1f - (y0 + j + 0.5f) / height;
                bool excluded = false;
                // Excludes are tested first; an excluded pixel is never tested against the
                // regions.
                foreach (var r in excludeList)
                {
                    if (u < r.MinU || u > r.MaxU || v < r.MinV || v > r.MaxV) continue;
                    if (!InsideResolved(r, u, v)) continue;
                    excluded = true;
                    break;
                }
                if (excluded) { insideUnion[idx] = true; continue; }
                // 天井の帯より上は抜く
                foreach (var fr in floors)
                {
                    // LowerEdgeV gives the brow's lowest v at this column; higher v is the brow
                    // itself or above it. Columns the brow does not span give null and are not
                    // limited.
                    if (LowerEdgeV(fr, u) is { } bottom && v > bottom) { excluded = true; break; }
                }
                if (excluded) { insideUnion[idx] = true; continue; }
                // 床の帯より下は抜く
                foreach (var cr in caps)
                {
                    // Below the eye's lowest edge at this column is cut, keeping shadow on the lid
                    // side.
                    if (LowerEdgeV(cr, u) is { } edge && v < edge) { excluded = true; break; }
                }
                if (excluded) { insideUnion[idx] = true; continue; }
                // The first region containing the pixel wins, so overlapping regions count each
                // pixel once.
                for (int k = 0; k < resolved.Count; k++)
                {
                    var t = resolved[k];
                    float tu = u, tv = v;
                    if (hasTransform)
                    {
                        // 逆変換で元の座標へ戻してから領域との判定を行う
                        float du = (u - t.CenterU - offsetU) * width, dv = (v - t.CenterV - offsetV) * height;
                        // Inverse mapping: removes centre and offset, rotates by the negative
                        // angle, then divides by the scale before the test.
                        float ru = du * cosA[k] + dv * sinA[k], rv = dv * cosA[k] - du * sinA[k];
                        tu = t.CenterU + ru / width / scaleU; tv = t.CenterV + rv / height / scaleV;
                    }
                    if (!InsideResolved(t, tu, tv)) continue;
                    // Values are binary before the blur, so soft edges come only from Feather.
                    values[idx] = 1;
                    counts[k]++;
                    break;
                }
            }
        }
        var blurStart = System.Diagnostics.Stopwatch.GetTimestamp();
        // Excluded pixels are already 0 when there is no blur; after blurring they are cleared
        // again so the blur leaves no tint on eyes, brows or inner lips.
        if (pass > 0)
        {
            for (int k = 0; k < 3; k++) BoxBlur(values, bw, bh, pass);
            // ぼかしで抜いた画素へ滲んだ分を消す
            for (int i = 0; i < values.Length; i++)
                if (insideUnion[i]) values[i] = 0f;
        }
        var blurEnd = System.Diagnostics.Stopwatch.GetTimestamp();
        return new Mask(x0, y0, bw, bh, values, unionRegions, counts)
        {
            BuildMs = Ms(maskStartTs, blurStart),
            BlurMs = Ms(blurStart, blurEnd),
        };
    }

        /// <summary>
        /// u の位置でポリゴンの縁を横切る v のうち最小のもの（ポリゴンの下端）。横切らなければ null。
        /// </summary>
        private static float? LowerEdgeV(Vector2[] polygon, float u)
        {
            // Checks every polygon edge that crosses the vertical line at u and keeps the smallest
            // v. Crossings at 0.62 and 0.58 give 0.58; null when u is outside the polygon's span.
            float? lower = null;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[j];
                var b = polygon[i];
                // The half-open test counts a vertex exactly at u on only one side.
                if ((a.X > u) != (b.X > u))
                {
                    float v = a.Y + (u - a.X) / (b.X - a.X) * (b.Y - a.Y);
                    lower = lower is { } l ? MathF.Min(l, v) : v;
                }
            }
            return lower;
        }

    /// <summary>色を載せる層（口紅・チーク・目影・眉）。</summary>
    private static int ApplyPigment(
        float[] linear, byte[] pixels, int width, Mask mask, MakeupLayer layer)
    {
        // With no colour the layer touches nothing and reports 0 pixels.
        if (layer.ColorSrgb() is not { } color) return 0;
        // The sRGB colour is decoded once so the blend happens in linear space like the rest of
        // the buffer.
        float cr = MakeupComposer.SrgbToLinear(color.Item1), cg = MakeupComposer.SrgbToLinear(color.Item2), cb = MakeupComposer.SrgbToLinear(color.Item3);
        // Only an exact "multiply" multiplies; any other value blends toward the colour itself.
        bool multiply = string.Equals(layer.Blend, "multiply", StringComparison.Ordinal);
        int touched = 0;
        for (int j = 0; j < mask.Height; j++)
        {
            for (int i = 0; i < mask.Width; i++)
            {
                // Amount is the mask value times Opacity; values at or below 0.002 are skipped.
                float a = mask.Values[j * mask.Width + i] * layer.Opacity;
                if (a <= 0.002f) continue;
                int p = (mask.Y0 + j) * width + mask.X0 + i;
                if (pixels[p * 4 + 3] < 8) continue;
                float r = linear[p * 3], g = linear[p * 3 + 1], b = linear[p * 3 + 2];
                // Linear 0.5 with colour 0.2 at a = 0.5 gives 0.35 in normal mode; multiply
                // targets 0.1 and gives 0.3.
                float tr = multiply ? r * cr : cr;
                float tg = multiply ? g * cg : cg;
                float tb = multiply ? b * cb : cb;
                linear[p * 3] = r + (tr - r) * a;
                linear[p * 3 + 1] = g + (tg - g) * a;
                linear[p * 3 + 2] = b + (tb - b) * a;
                touched++;
            }
        }
        return touched;
    }

    /// <summary>
    /// 全体の色味（色相・彩度・明るさ）。sRGB の値を HSV で動かし、リニアへ戻して混ぜる。
    /// </summary>
    private static int ApplyTone(
        float[] linear, byte[] pixels, int width, Mask mask, MakeupLayer layer)
    {
        float hueShift = layer.HueShift ?? 0f;
        float saturationScale = layer.Saturation ?? 1f;
        float brightness = layer.Brightness ?? 1f;
        // All-neutral settings return before scanning, so the layer counts as not applied.
        if (hueShift == 0 && saturationScale == 1 && brightness == 1) return 0;
        int touched = 0;
        for (int j = 0; j < mask.Height; j++)
        {
            for (int i = 0; i < mask.Width; i++)
            {
                float a = mask.Values[j * mask.Width + i] * layer.Opacity;
                if (a <= 0.002f) continue;
                int p = (mask.Y0 + j) * width + mask.X0 + i;
                if (pixels[p * 4 + 3] < 8) continue;
                // The HSV adjustment works on sRGB values, so each pixel is encoded, shifted, then
                // decoded again before blending.
                float sr = MakeupComposer.LinearToSrgb(linear[p * 3]);
                float sg = MakeupComposer.LinearToSrgb(linear[p * 3 + 1]);
                float sb = MakeupComposer.LinearToSrgb(linear[p * 3 + 2]);
                var (h, s, v) = RgbToHsv(sr, sg, sb);
                // Hue wraps in 0–1: 0.95 + 0.1 gives 0.05, and 0.02 − 0.05 gives −0.03, which
                // becomes 0.97 once the next line adds 1.
                h = (h + hueShift) % 1f;
                if (h < 0) h += 1f;
                // Saturation and value clamp to 0–1, so large factors saturate instead of
                // overflowing.
                s = Math.Clamp(s * saturationScale, 0, 1);
                v = Math.Clamp(v * brightness, 0, 1);
                var (nr, ng, nb) = HsvToRgb(h, s, v);
                float tr = MakeupComposer.SrgbToLinear(nr), tg = MakeupComposer.SrgbToLinear(ng), tb = MakeupComposer.SrgbToLinear(nb);
                // The blend runs in linear space with the mask amount, so soft edges fade the tone
                // shift.
                linear[p * 3] += (tr - linear[p * 3]) * a;
                linear[p * 3 + 1] += (tg - linear[p * 3 + 1]) * a;
                linear[p * 3 + 2] += (tb - linear[p * 3 + 2]) * a;
                touched++;
            }
        }
        return touched;
    }

    /// <summary>分離可能な箱ぼかし（範囲の外は端の値で延ばす）。</summary>
    private static void BoxBlur(float[] values, int width, int height, int radius)
    {
        // Separable: a horizontal pass into temp, then a vertical pass back into values. Window
        // 2r+1 with a running sum makes each pass linear in the pixel count whatever the radius.
        var temp = new float[values.Length];
        int window = radius * 2 + 1;
        for (int j = 0; j < height; j++)
        {
            int row = j * width;
            float sum = 0;
            // The first window sums indices −r..r, clamped, which repeats the edge value outside
            // the range.
            for (int d = -radius; d <= radius; d++) sum += values[row + Math.Clamp(d, 0, width - 1)];
            for (int i = 0; i < width; i++)
            {
                temp[row + i] = sum / window;
                // Slides the window by one: drops the leftmost sample and adds the next, both
                // clamped.
                sum -= values[row + Math.Clamp(i - radius, 0, width - 1)];
                sum += values[row + Math.Clamp(i + radius + 1, 0, width - 1)];
            }
        }
        // The vertical pass reads the horizontal result, so three calls blur in both directions
        // three times.
        for (int i = 0; i < width; i++)
        {
            float sum = 0;
            for (int d = -radius; d <= radius; d++) sum += temp[Math.Clamp(d, 0, height - 1) * width + i];
            for (int j = 0; j < height; j++)
            {
                values[j * width + i] = sum / window;
                sum -= temp[Math.Clamp(j - radius, 0, height - 1) * width + i];
                sum += temp[Math.Clamp(j + radius + 1, 0, height - 1) * width + i];
            }
        }
    }

    /// <summary>
    /// Standard sRGB decoding curve: linear below 0.04045, power 2.4 above; 0.5 decodes to about
    /// 0.214.
    /// </summary>
    public static float SrgbToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Inverse of SrgbToLinear; 0.214 encodes back to about 0.5.
    /// </summary>
    public static float LinearToSrgb(float c) =>
        c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

    /// <summary>
    /// Rounds and clamps with no transfer curve, for values already on the display scale.
    /// </summary>
    private static byte ToByte(float c) => (byte)Math.Clamp(MathF.Round(c * 255f), 0f, 255f);

    /// <summary>
    /// Hue is returned in 0–1 instead of degrees. (1, 0.5, 0) gives h ≈ 0.083, s 1, v 1; grey and
    /// black get hue 0.
    /// </summary>
    private static (float h, float s, float v) RgbToHsv(float r, float g, float b)
    {
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;
        float h = 0;
        if (delta > 1e-6f)
        {
            if (max == r) h = ((g - b) / delta % 6f) / 6f;
            else if (max == g) h = ((b - r) / delta + 2f) / 6f;
            else h = ((r - g) / delta + 4f) / 6f;
            // When g < b the remainder is negative, and adding 1 wraps it.
            if (h < 0) h += 1f;
        }
        // Black gets saturation 0 instead of dividing by zero.
        return (h, max <= 1e-6f ? 0f : delta / max, max);
    }

    private static (float r, float g, float b) HsvToRgb(float h, float s, float v)
    {
        // Sector 0–5 with fraction f; the % 6 maps h = 1 back to sector 0.
        int i = (int)MathF.Floor(h * 6f) % 6;
        float f = h * 6f - MathF.Floor(h * 6f);
        float p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
        return i switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q),
        };
    }

    /// <summary>
    /// Ms spans the whole layer including mask building; the init-only times stay 0 when not set.
    /// </summary>
    public sealed record LayerReport(string Id, string Type, int Pixels, long Ms, string Note)
    {
        public long MaskMs { get; init; }
        public long BlurMs { get; init; }
        public long ApplyMs { get; init; }
    }

    /// <summary>
    /// Composite keeps the base alpha; Specular is null when no layer wrote to it.
    /// </summary>
    public sealed record Result(
        Image<Rgba32> Composite, IReadOnlyList<LayerReport> Layers, string Summary)
    {
        /// <summary>照りの絵（肌とは別の絵。照りとラメの最大値）。照りもラメも無い設定では null。</summary>
        public Image<Rgba32>? Specular { get; init; }

        /// <summary>照りの絵の鋭さ。</summary>
        public float SpecularPower { get; init; }
    }

    /// <summary>合成面の部分長方形に置いたマスク。</summary>
    private sealed record Mask(
        int X0,
        int Y0,
        int Width,
        int Height,
        float[] Values,
        string[] Names,
        int[] Counts)
    {
        /// <summary>
        /// Set only by BuildMask and BuildLineMask.
        /// </summary>
        public long BuildMs { get; init; }
        public long BlurMs { get; init; }

        /// <summary>
        /// Names and Counts have the same length in every builder, giving notes such as "cheek_left
        /// 812 / cheek_right 790".
        /// </summary>
        public string Describe() =>
            string.Join(" / ", Names.Zip(Counts, (n, c) => $"{n} {c}"));
    }

    /// <summary>
    /// 解決済みの領域（ポリゴン・円・輪と穴、UV の外接矩形と中心）。
    /// </summary>
    private sealed class ResolvedRegion
    {
        public string Name = "";
        public Vector2[] Outer = [];
        /// <summary>
        /// Only ring regions set Inner.
        /// </summary>
        public Vector2[]? Inner;
        /// <summary>
        /// Only face_skin sets Holes.
        /// </summary>
        public ResolvedRegion[] Holes = [];
        public bool IsDisc;
        public Vector2 DiscCenter;
        public float DiscRadius;
        /// <summary>
        /// Bounds are in up-positive UV; the centre is the box middle, used as the transform pivot.
        /// </summary>
        public float MinU, MinV, MaxU, MaxV, CenterU, CenterV;
    }
}
