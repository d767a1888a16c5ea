/*
 * Draws procedural textures for garment parts and caches each as a PNG pair: a colour image whose
 * alpha is coverage, and a mask image whose red and green channels hold the dress and ribbon
 * weights. Ensure is the entry point. It builds the cache key with FileKey and writes sampler .xml
 * sidecars. Then, under a shared lock, it dispatches on the part's Kind to a Draw method, which
 * samples a per-texel function 2x2 times per texel and passes the sums through Put.
 * TryCopyFromPackageAsync can fill the same cache paths from the app package beforehand, and
 * Ensure then finds both files and draws nothing. Every PNG is written to a temp path from
 * AtomicFile.TempPath and then committed to its final name.
 */
using System.Globalization;
using Microsoft.Maui.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;
using NorroRia.Utilities;

namespace NorroRia.Bake;

/// <summary>
/// Procedural textures for the dress parts: skirt, frill, bodice, puffed sleeve, ribbon and pearl.
/// Each part gets a colour PNG and a "_w" mask PNG whose first two channels carry the weights of
/// the dress colour and the ribbon colour, plus an .xml sampler sidecar per file. Files are cached
/// under a key built from the part's geometry, drawn once per key or copied from the app package.
/// </summary>
public static class DressTextures
{
    // A BUILD marker, not the art's identity: it is part of every cache file's NAME, so
    // redrawing the prints under an unchanged name would hand out the old textures.
    // Change it whenever a print is redrawn.
    public const string Version = "dtex-2026-10-23q3";

    /// <summary>The geometry of one garment part; every field but Layers goes into the cache key.</summary>
    public sealed record PartSpec(Kind Kind, int Layer, float LengthCm, float RadiusCm,
                                  float NeckDropCm, int Layers,
                                  bool Frilled = false);
    /// <summary>The kind of garment part a texture is drawn for.</summary>
    public enum Kind { Bodice, Skirt, Frill, Ribbon, Pearl, Puff }

    /// <summary>The skirt's over layer, printed on white cloth.</summary>
    public static bool IsWhiteLayer(PartSpec s) => s.Kind == Kind.Skirt && s.Layer == 1;

    /// <summary>
    /// A frill on layer 101 takes a pale tint of the dress colour instead of plain white.
    /// </summary>
    public static bool IsColoredLace(PartSpec s) => s.Kind == Kind.Frill && s.Layer == 101;

    #region the colours
    /// <summary>
    /// A single static lock for all keys, so two parts of different kinds still draw one after the
    /// other.
    /// </summary>
    private static readonly object DrawLock = new();

    /// <summary>The linear spec colour encoded as sRGB, for callers whose colour space IS sRGB (renderer constants).</summary>
    public static (float R, float G, float B) ToSrgb((float R, float G, float B) lin)
    {
        // The standard sRGB transfer curve. Inputs are clamped to 0..1, values at or below
        // 0.0031308 scale linearly by 12.92, and the rest follow the 1/2.4 power curve; e.g. 0.5
        // linear encodes to about 0.735.
        static float S(float x) { x = Math.Clamp(x, 0f, 1f); return x <= 0.0031308f ? x * 12.92f : 1.055f * MathF.Pow(x, 1f / 2.4f) - 0.055f; }
        return (S(lin.R), S(lin.G), S(lin.B));
    }

    /// <summary>Fixed linear ink colours; their dress and ribbon weights stay 0.</summary>
    private static readonly Rgb White = new(0.97f, 0.96f, 0.95f), Pearl = new(0.96f, 0.94f, 0.9f), Gold = new(0.93f, 0.78f, 0.42f);
    /// <summary>
    /// A saturated vivid colour in the dress's OWN hue --- whatever the customer picked,
    /// ribbons render in that hue with its saturation raised and its value lowered a little. Linear.
    /// </summary>
    public static (float R, float G, float B) RibbonColor((float R, float G, float B) c)
    {
        // Works in HSV terms: v is the largest channel and s the saturation (mx-mn)/mx, with s
        // forced to 0 for near-black so nothing divides by zero.
        float mx = MathF.Max(c.R, MathF.Max(c.G, c.B)), mn = MathF.Min(c.R, MathF.Min(c.G, c.B));
        float v = mx, s = mx > 1e-5f ? (mx - mn) / mx : 0f;
        // Saturation rises by half plus 0.08 and is capped at 1, while value drops to 93%; e.g.
        // s=0.4 gives sat=0.68.
        float sat = Math.Min(1f, s * 1.5f + .08f), val = v * 0.93f;
        // k stretches each channel's distance below the maximum, so the channels keep their order
        // while saturation grows; k is 0 for greys.
        float k = s > 1e-5f ? sat / s : 0f;
        // Worked example for c=(0.8,0.4,0.2): v=0.8, s=0.75, sat=1, val=0.744, k=1.333, giving
        // R=0.744, G=0.248, B=0. Greys return val on every channel.
        float Ch(float x) => s > 1e-5f ? val - (v - x) / v * val * k : val;
        // The clamps keep each channel in 0..1 even when the input lies outside that range.
        return (Math.Clamp(Ch(c.R), 0, 1), Math.Clamp(Ch(c.G), 0, 1), Math.Clamp(Ch(c.B), 0, 1));
    }

    /// <summary>A linear colour plus two weights: W for the dress colour, V for the ribbon colour.</summary>
    private readonly record struct Rgb(float R, float G, float B, float W = 0f, float V = 0f)
    {
        /// <summary>
        /// Dress has no colour of its own, only a dress weight of 1, so it stores black in the
        /// colour image and full red in the mask. Lerp toward White gives a partly fixed colour;
        /// e.g. a quarter-white tint keeps a dress weight of 0.75.
        /// </summary>
        public static readonly Rgb Dress = new(0f, 0f, 0f, 1f, 0f);
        /// <summary>
        /// Ribbon works the same way for the ribbon weight, which lands in the mask's green
        /// channel.
        /// </summary>
        public static readonly Rgb Ribbon = new(0f, 0f, 0f, 0f, 1f);

        /// <summary>
        /// Scaling multiplies the weights along with the colour, so shading a dress texel by 0.82
        /// also lowers its dress weight to 0.82.
        /// </summary>
        public static Rgb operator *(Rgb a, float k) => new(a.R * k, a.G * k, a.B * k, a.W * k, a.V * k);
        /// <summary>
        /// Sums all five fields; the draw loops use it to accumulate taps before Put divides them
        /// back down.
        /// </summary>
        public static Rgb operator +(Rgb a, Rgb b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.W + b.W, a.V + b.V);
        /// <summary>
        /// Blends the weights as well as the colour, which is how tints such as the white layer's
        /// lace keep a partial dress weight.
        /// </summary>
        public static Rgb Lerp(Rgb a, Rgb b, float t) =>
            new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.W + (b.W - a.W) * t, a.V + (b.V - a.V) * t);
    }
    #endregion

    #region files
    /// <summary>
    /// The cache key of a part: the build marker plus every geometry field that changes the drawing,
    /// so parts differing only in radius or length never share a file.
    /// </summary>
    public static string FileKey(PartSpec spec)
    {
        // The invariant culture keeps the decimal separator a dot on every device, so the same
        // part always maps to the same file name.
        var c = CultureInfo.InvariantCulture;
        // Index 6 is the F suffix appended to the kind, and sizes are rounded to one decimal; e.g.
        // a frilled layer-1 skirt of 62.34cm, radius 20, drop 0 ends in _SkirtF_1_62.3_20.0_0.0.
        // Values that round to the same tenth share a file.
        return string.Format(c, "{0}_{1}{6}_{2}_{3:0.0}_{4:0.0}_{5:0.0}", (object)Version, (object)spec.Kind, (object)spec.Layer,
            (object)spec.LengthCm, (object)spec.RadiusCm, (object)spec.NeckDropCm, (object)(spec.Frilled ? "F" : ""));
    }

    /// <summary>
    /// Copies the prebuilt PNGs for this part from the app package under
    /// garments/prebuilt/dress_tex into the cache. False when the package holds none.
    /// </summary>
    public static async Task<bool> TryCopyFromPackageAsync(string cacheDir, PartSpec spec)
    {
        // Uses the same dress_tex folder and key as Ensure, so a copied pair is found there later.
        var dir = Path.Combine(cacheDir, "dress_tex");
        Directory.CreateDirectory(dir);
        var key = FileKey(spec);
        var dst = Path.Combine(dir, key + ".png");
        var dstW = Path.Combine(dir, key + "_w.png");
        // Both files must exist to skip the copy; a lone colour or mask file is overwritten.
        if (File.Exists(dst) && File.Exists(dstW)) return true;
        try
        {
            // The mask is copied before the colour file, the same order in which Ensure saves.
            foreach (var (file, target) in new[] { (key + "_w.png", dstW), (key + ".png", dst) })
                using (var src = await FileSystem.OpenAppPackageFileAsync(PackageDir + "/" + file))
                {
                    // Each file is copied to a temp path in full and only then committed to its
                    // final name.
                    var tmp = AtomicFile.TempPath(target, ".pkg.tmp");
                    using (var fs = File.Create(tmp)) await src.CopyToAsync(fs);
                    AtomicFile.Commit(tmp, target);
                }
            // Only a missing package file or folder maps to false; any other exception propagates.
            // If the mask copied but the colour file is absent, the method returns false with the
            // mask already committed.
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Joined to file names with a forward slash when package files are opened.
    /// </summary>
    public const string PackageDir = "garments/prebuilt/dress_tex";

    /// <summary>The cached colour and mask PNGs for the part, drawn once if missing; each gets its .xml sampler sidecar.</summary>
    public static (string File, string White) Ensure(string cacheDir, PartSpec spec)
    {
        // Must match TryCopyFromPackageAsync's folder and key, or a packaged pair would never
        // satisfy this method.
        var dir = Path.Combine(cacheDir, "dress_tex");
        Directory.CreateDirectory(dir);
        var key = FileKey(spec);
        var path = Path.Combine(dir, key + ".png");
        var whitePath = Path.Combine(dir, key + "_w.png");

        // Encodes one image to a temp path and commits it to the final name once the save has
        // finished.
        void Save(string g, Rgba32[] data, int w, int h)
        {
            // LoadPixelData reads the array row-major, so data must hold w*h pixels at index
            // y*w+x, which the Draw methods produce.
            using var o = Image.LoadPixelData(data, w, h);
            var tmpG = AtomicFile.TempPath(g, ".tmp");
            o.SaveAsPng(tmpG); AtomicFile.Commit(tmpG, g);
        }
        // Sidecars are written for both images on every call, before any drawing and also for
        // packaged PNGs; an existing sidecar is never rewritten.
        foreach (var g in new[] { path, whitePath })
        {
            var xml = Path.ChangeExtension(g, ".xml");
            // Wrap in u lets the print repeat around the garment, and clamp in v keeps the top and
            // bottom edges from sampling each other.
            lock (DrawLock) if (!File.Exists(xml)) File.WriteAllText(xml,
                "<texture>\n    <address coord=\"u\" mode=\"wrap\" />\n" +
                "    <address coord=\"v\" mode=\"clamp\" />\n" +
                "    <filter mode=\"anisotropic\" anisotropy=\"8\" />\n" +
                "    <mipmap enable=\"true\" maxlod=\"3\" />\n</texture>\n");
        }

        // Fast path outside the lock: once both PNGs exist, nothing is drawn.
        if (File.Exists(path) && File.Exists(whitePath)) return (path, whitePath);

        lock (DrawLock)   // draw once per key; parallel part loads share the bake
        {
            // Checked again inside the lock, because another thread may have finished this key
            // while this one waited.
            if (File.Exists(path) && File.Exists(whitePath)) return (path, whitePath);
            // Any unlisted kind, Bodice included, falls to DrawBodice. Ribbon and Pearl ignore
            // geometry, so their parts differing only in size get identical files under different
            // names.
            var (W, H, px, wt) = spec.Kind switch
            {
                Kind.Skirt => DrawSkirt(spec), Kind.Frill => DrawFrill(spec),
                Kind.Ribbon => DrawRibbon(), Kind.Pearl => DrawPearl(),
                Kind.Puff => DrawPuff(spec), _ => DrawBodice(spec)
            };
            // The fast path needs both files, so if only the mask was written, the next call
            // redraws both.
            Save(whitePath, wt, W, H);   // the mask first, the colour file last
            Save(path, px, W, H);
        }
        return (path, whitePath);
    }

    #region drawing (2x2 supersampled)
    /// <summary>One texel; coverage and the colour it counts in are DIFFERENT averages.</summary>
    private static void Put(Rgba32[] px, Rgba32[] wt, int k, Rgb sumA, float a, Rgb sumU, int n)
    {
        // Coverage is the covered share of all n taps, while colour is the coverage-weighted mean
        // of covered taps only, so edge texels keep their true colour instead of fading to black.
        // With no coverage, the plain mean of every tap is used; e.g. two of four taps covered
        // gives cov 0.5 and their average colour.
        var (cov, t) = a > 1e-4f ? (a / n, sumA * (1f / a)) : (0f, sumU * (1f / n));
        px[k] = new Rgba32(ToByte(t.R), ToByte(t.G), ToByte(t.B), ToByte(cov));
        // The mask holds the dress weight in red and the ribbon weight in green, with blue 0 and
        // alpha 255 whatever the coverage.
        wt[k] = new Rgba32(ToByte(t.W), ToByte(t.V), 0, 255);
    }

    /// <summary>A lit pearl bead of radius r at offset (dx,dy), or null outside it.</summary>
    private static Rgb? PearlAt(float dx, float dy, float r)
    {
        // The squared distance as a fraction of r squared, which exceeds 1 outside the bead.
        float d2 = (dx * dx + dy * dy) / (r * r);
        if (d2 > 1f) return null;
        // Builds a hemisphere normal from the offset, with nz equal to 1 at the centre and 0 at
        // the rim; ny takes dy negated.
        float nz = MathF.Sqrt(1f - d2), nx = dx / r, ny = -dy / r;
        // deck is a clamped diffuse term and peak a tight highlight from a 40th power, each a dot
        // product with a fixed direction.
        float deck = Math.Clamp(-0.35f * nx + 0.45f * ny + 0.82f * nz, 0f, 1f), peak = MathF.Pow(Math.Clamp(-0.30f * nx + 0.50f * ny + 0.81f * nz, 0f, 1f), 40f);
        // Pearl is dimmed to 62% where unlit and darkened by up to a quarter toward the rim; e.g.
        // at the centre deck is 0.82, giving a scale of about 0.93.
        var shell = Pearl * ((0.62f + 0.38f * deck) * (1f - 0.25f * MathF.Pow(1f - nz, 2f)));
        // The highlight adds equally to all channels, capped at 1, and the weights stay 0, so
        // beads never take the dress colour.
        return new Rgb(MathF.Min(1f, shell.R + peak * .6f), MathF.Min(1f, shell.G + peak * .6f), MathF.Min(1f, shell.B + peak * .6f));
    }

    /// <summary>A five-petal flower with a gold centre at the origin, scaled by s, or null outside it.</summary>
    private static Rgb? FlowerAt(float dx, float dy, Rgb thread, float s = 1f)
    {
        float r = MathF.Sqrt(dx * dx + dy * dy);
        // Within 0.17s the gold centre brightens from 85% at its edge to full at the middle; it is
        // tested first, so it covers the petals.
        if (r < .17f * s) return Gold * (.85f + .15f * (1f - r / (.17f * s)));
        // No petal reaches past 0.83s (centre 0.47s plus semi-axis 0.36s), so the petal loop is
        // skipped beyond 0.9s.
        if (r > .90f * s) return null;
        // Petals are tried in order and the first one containing the point wins, so overlaps take
        // the earlier petal's shading.
        for (int p = 0; p < 5; p++)
        {
            // Petals are spaced 72 degrees apart, and the first points along negative y.
            float ang = p * 2 * MathF.PI / 5 - MathF.PI / 2;
            float lx = dx - MathF.Cos(ang) * .47f * s, ly = dy - MathF.Sin(ang) * .47f * s;
            float ca = MathF.Cos(ang), sa = MathF.Sin(ang);
            // Rotates the offset into the petal's frame: u runs along the petal's axis and v
            // across it.
            float u = lx * ca + ly * sa, v = -lx * sa + ly * ca;
            // An ellipse test with semi-axes 0.36s along and 0.24s across; a value of e at most 1
            // is inside.
            float e = u * u / (.36f * .36f * s * s) + v * v / (.24f * .24f * s * s);
            if (e <= 1f) return thread * ((.9f + .1f * MathF.Cos(v / s * 60f)) * (e > .75f ? .82f : 1f));  // veined petal, darker rim
        }
        return null;
    }

    // ---- skirt: scalloped lace hem with eyelets, a pearl row above it, flowers and thread dots over the dress fabric ----
    /// <summary>Returns (W, H, colour RGBA, mask RGBA).</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawSkirt(PartSpec spec)
    {
        // Lengths below 5cm are drawn as 5cm.
        var len = Math.Max(5f, spec.LengthCm);
        const float rep = 8f;  // cm around the hem per tile
        // The 8cm tile at 32 texels per cm makes W always 256. H is capped at 2048, but yw scales
        // by len over H, so an 80cm skirt still spans its whole length at 25.6 rows per cm.
        int W = (int)(rep * 32), H = Math.Min(2048, (int)MathF.Ceiling(len * 32));

        // The white over layer prints white cloth with dress-tinted lace and thread; every
        // other layer prints the dress colour with white lace and thread.
        var fab = Rgb.Dress; var ffill = IsWhiteLayer(spec) ? White : fab;
        // On the over layer the lace is a quarter white and the thread a tenth white over the
        // dress colour, keeping mask weights of 0.75 and 0.9.
        var flace = IsWhiteLayer(spec) ? Rgb.Lerp(fab, White, .25f) : White;
        var fthread = IsWhiteLayer(spec) ? Rgb.Lerp(fab, White, .10f) : White;

        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // SUPERSAMPLED 2x2: colour averaged over covered taps, coverage over all four.
                Rgb a = default, s = default; float cov = 0;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        // Taps sit at the quarter and three-quarter points of each texel. fx is cm
                        // around, yw is cm down from the waist at row 0, and ch is cm up from the
                        // hem.
                        float fx = (x + (sx + .5f) / 2f) / 32f, yw = (y + (sy + .5f) / 2f) / H * len, ch = len - yw;
                        // Frilled skirts swap only the hem; above 3cm they fall back to
                        // SkirtTexel.
                        var (c, covr) = spec.Frilled ? FrilledSkirtTexel(fx, ch, yw, ffill, flace, fthread, rep) : SkirtTexel(fx, ch, yw, ffill, flace, fthread, rep);
                        // a accumulates coverage-weighted colour and s the plain sum; Put turns
                        // both into averages over the 4 taps.
                        a += c * covr; s += c; cov += covr;
                    }
                Put(px, wt, y * W + x, a, cov, s, 4);
            }
        return (W, H, px, wt);
    }

    /// <summary>One skirt texel: x around the hem, hh up from the hem, yw down from the waist.
    /// Returns the colour and its coverage (0 where the scalloped hem is cut away).</summary>
    private static (Rgb fabric, float cov) SkirtTexel(float x, float hh, float yw, Rgb fabric, Rgb lace, Rgb thread, float rep)
    {
        float u01 = x % 2f / 2f * 2f - 1f;                 // position within one 2cm scallop, -1..1
        // u01 is also the cm offset from the scallop's centre, since a scallop is 2cm wide. relief
        // is 0 at the middle and 0.8 at the ends; e.g. u01=0.6 gives 0.16cm.
        float relief = .8f * (1f - MathF.Sqrt(MathF.Max(0f, 1f - u01 * u01)));
        if (hh < relief) return (lace, 0);                 // below the scallop's curve: cut away

        // Holes return the lace colour with zero coverage, so Put keeps partly cut texels
        // lace-coloured.
        if (hh < 3f)                                       // the lace hem band
        {
            float lu = u01 * 2 / 2;
            float v = hh - .5f;
            // Eyelet of radius 0.17cm, centred 0.5cm up in the middle of each scallop.
            if (lu * lu + v * v < .17f * .17f) return (lace, 0);   // one eyelet per scallop
            if (hh is > 1f and < 2.45f)
            {
                // staggered rows of eyelets
                const float pitch = .4763f;
                // Rows step 0.4763cm upward from 1cm, and odd rows shift by half the 0.55cm hole
                // spacing so the holes interleave.
                int row = (int)MathF.Floor((hh - 1f) / pitch);
                float rowY = 1f + (row + .5f) * pitch, stag = (row & 1) == 0 ? 0f : .275f;
                // ex and ey measure the distance to the nearest hole centre in this row; 0.0225 is
                // a 0.15cm radius squared.
                float ex = x - (MathF.Round((x - stag) / .55f) * .55f + stag), ey = hh - rowY;
                if (ex * ex + ey * ey < .0225f) return (lace, 0);
            }
            // Dark lines at 0.85-0.95cm and 2.55-2.75cm edge the band; elsewhere a cosine weave
            // varies brightness between 0.88 and 1.
            float bdot = hh is > 2.55f and < 2.75f || hh is > .85f and < .95f ? .8f : .94f + .06f * MathF.Cos(x * 40f) * MathF.Cos(hh * 40f);
            return (lace * bdot, 1);
        }

        // cx centres one bead in each cm column; beads of radius 0.32cm sit 3.65cm up.
        float cx = MathF.Floor(x) + .5f;                   // a pearl every cm just above the lace band
        if (PearlAt(x - cx, hh - 3.65f, .32f) is Rgb bead) return (bead, 1);

        // Flowers and dots are skipped within 3cm of the waist.
        if (yw > 3)                                        // below the waist: flowers and thread dots
        {
            // W here is half the tile, 4cm, not a texel width.
            float W = rep / 2;
            (float fx, float fy, float sc)[] flowers = [(W, 6.5f, 1), (0, 10, .8f), (rep, 10, .8f)];
            // The big flower sits mid-tile. The smaller ones at 0 and 8cm each show half a flower
            // at the tile's edges, so they join across the wrap in u. The 1.2cm row check is a
            // cheap filter before the exact flower test.
            foreach (var (fx, fy, sc) in flowers)
                if (fy <= hh + 1.2f && fy >= hh - 1.2f && FlowerAt(x - fx, hh - fy, thread, sc) is Rgb fr) return (fr, 1);
            // Two thread dots of radius 0.1cm, at 2cm and 6cm around and 8.3cm up.
            float ddx = x - W / 2, ddy = hh - 8.3f;
            if (ddx * ddx + ddy * ddy < .1f * .1f || (x - W * 1.5f) * (x - W * 1.5f) + ddy * ddy < .1f * .1f)
                return (thread, 1);
        }
        // A ripple of ±1.5% over plain fabric; on Dress it leaves the colour black and scales only
        // the dress weight.
        float n = .985f + .015f * MathF.Cos(x * 90f + hh * 3f);
        return (fabric * n, 1);
    }

    /// <summary>A FRILLED skirt's texel: a plain lace band under the frill, a pearl row above it,
    /// and the ordinary skirt print above 3cm.</summary>
    private static (Rgb, float) FrilledSkirtTexel(float x, float hh, float yw, Rgb fabric, Rgb lace, Rgb thread, float rep)
    {
        // A solid lace strip below 0.5cm, darker within 0.08cm of each edge. There is no scallop
        // cut-out, and every path here returns coverage 1.
        if (hh < .5f) return (lace * (hh is < .08f or > .42f ? .82f : .96f), 1);

        float bx = MathF.Floor(x) + .5f;
        // Beads of radius 0.3cm sit 1.2cm up, one per cm. Above 3cm SkirtTexel adds its own 3.65cm
        // row, so frilled skirts show two pearl rows.
        if (PearlAt(x - bx, hh - (1.2f), .3f) is Rgb fb) return (fb, 1);
        if (hh > 3f) return SkirtTexel(x, hh, yw, fabric, lace, thread, rep);
        // Between the beads and 3cm: plain fabric with the same ripple as SkirtTexel.
        float n = .985f + .015f * MathF.Cos(x * 90f + hh * 3f);
        return (fabric * n, 1);
    }

    // ---- frill: a lace strip with a scalloped edge, eyelets, a banded top edge and staggered eyelet rows ----
    /// <summary>Returns (W, H, colour RGBA, mask RGBA).</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawFrill(PartSpec spec)
    {
        // 4cm tiles at 48 texels per cm make W 192; the 1024 cap covers about 21.3cm at full
        // density.
        const float w = 4f;  // cm along the frill per tile
        var len = MathF.Max(1f, spec.LengthCm);
        int W = (int)(w * 48), H = Math.Min(1024, (int)MathF.Ceiling(len * 48));
        // Layer-101 lace is a quarter white over the dress colour with a dress weight of 0.75;
        // other frills are fixed white with no weight.
        var lace = IsColoredLace(spec) ? Rgb.Lerp(Rgb.Dress, White, .25f) : White;
        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Rgb a = default, s = default; float cov = 0;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        // yw is passed as y, measured down from the gathered edge, and ch as hh,
                        // measured up from the scallop.
                        float fx = (x + (sx + .5f) / 2f) / 48f, yw = (y + (sy + .5f) / 2f) / H * len, ch = len - yw;
                        var (c, covr) = FrillTexel(fx, yw, ch, lace);
                        a += c * covr; s += c; cov += covr;
                    }
                Put(px, wt, y * W + x, a, cov, s, 4);
            }
        return (W, H, px, wt);
    }

    /// <summary>One frill texel: x along the frill, y down from its gathered edge, hh up from its scalloped edge.</summary>
    private static (Rgb, float) FrillTexel(float x, float y, float hh, Rgb lace)
    {
        float u01 = x % 2f / 2f * 2f - 1f;
        // The same 2cm scallop as the skirt, but at most 0.7cm deep.
        float relief = .7f * (1f - MathF.Sqrt(MathF.Max(0f, 1f - u01 * u01)));
        if (hh < relief) return (lace, 0);                 // outside the scallop
        float lu = u01 * 2 / 2, v = hh - .45f;
        // 0.0256 is a 0.16cm radius squared, for an eyelet 0.45cm up.
        if (lu * lu + v * v < .0256f) return (lace, 0);    // one eyelet per scallop
        // The top 0.8cm is solid lace, darker in its lowest 0.15cm; the scallop and eyelet tests
        // come first, so on very short frills they still cut through it.
        if (y < .8f) return (lace * (y > .65f ? .82f : .95f), 1);   // gathered top edge
        if (hh > .95f && y > 1f)                           // staggered eyelet rows
        {
            const float pitch = .433f;
            int row = (int)MathF.Floor((hh - .95f) / pitch);
            // Rows start 0.95cm up; odd rows shift by half the 0.5cm spacing, and 0.0169 is a
            // 0.13cm radius squared.
            float rowY = .95f + (row + .5f) * pitch, stag = (row & 1) == 0 ? 0f : .25f;
            float ex = x - (MathF.Round((x - stag) / .5f) * .5f + stag), ey = hh - rowY;
            if (ex * ex + ey * ey < .0169f) return (lace, 0);
        }
        // Dark lines at 0.8-0.92cm above the scallop and 0.85-1cm below the top edge; otherwise a
        // weave between 0.86 and 1.
        float d = hh is > .8f and < .92f || y is > .85f and < 1f ? .8f : .93f + .07f * MathF.Cos(x * 44f) * MathF.Cos(hh * 44f);
        return (lace * d, 1);
    }

    // ---- bodice: dress colour, pearl buttons down the centre front, flower columns either side, white pearl band at the lower edge ----
    /// <summary>Returns (W, H, colour RGBA, mask RGBA); fully opaque.</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawBodice(PartSpec spec)
    {
        // Fixed at 2048x768 whatever the part's size. The width spans one circumference with the
        // radius floored at 8cm, and the height spans the length floored at 10cm; e.g. radius 10
        // gives 62.8cm across at about 32.6 texels per cm.
        const int W = 2048, H = 768;
        float circ = 2 * MathF.PI * MathF.Max(8f, spec.RadiusCm), len = MathF.Max(10f, spec.LengthCm);
        var dress = Rgb.Dress;
        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Rgb a = default;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        float u = (x + (sx + .5f) / 2f) / W, v = (y + (sy + .5f) / 2f) / H;
                        // x is 0 at the image's horizontal centre and ±circ/2 at its side edges.
                        a += BodiceTexel((u - .5f) * circ, v * len, len, spec.NeckDropCm, dress);
                    }
                // Every tap counts as fully covered, so a serves as both sums and the texture is
                // opaque.
                Put(px, wt, y * W + x, a, 4, a, 4);
            }
        return (W, H, px, wt);
    }

    /// <summary>One bodice texel: x in cm from the centre front, y in cm down from the neckline.</summary>
    private static Rgb BodiceTexel(float x, float y, float H, float neckDrop, Rgb dress)
    {
        // hem is measured in cm up from the lower edge.
        float hem = H - y;
        if (hem < 1.8f)                                    // white band with pearls along the lower edge
        {
            float cx = MathF.Floor(x) + .5f;
            // Beads of radius 0.3cm, 0.9cm up, one per cm.
            if (PearlAt(x - cx, hem - .9f, .3f) is Rgb bead) return bead;
            // Darker lines in the bottom 0.15cm and between 1.6 and 1.8cm frame the band; White
            // carries no dress weight.
            return White * (hem < .15f || hem is > 1.6f and < 1.8f ? .85f : .97f);
        }
        if (MathF.Abs(x) < .6f)                            // pearl buttons down the centre front
            for (float py = neckDrop + 2.5f; py < H - 3f; py += 3.2f)
                if (PearlAt(x, y - py, .42f) is Rgb button) return button;
        for (int side = -1; side <= 1; side += 2)          // a flower column either side, drifting outward
        {
            int i = 0;
            // The i-th flower sits 3+0.4i cm from the centre; e.g. the third is at 3.8cm. Flowers
            // repeat every 4cm while more than 4cm above the lower edge.
            for (float fy = neckDrop + 3f; fy < H - 4f; fy += 4f, i++)
            {
                float fx = side * (3f + .4f * i);
                // A 1.2cm box filter before the exact test; at scale 0.9 the petals stay within
                // 0.81cm.
                if (MathF.Abs(x - fx) <= 1.2f && MathF.Abs(y - fy) <= 1.2f && FlowerAt(x - fx, y - fy, White, .9f) is Rgb fl) return fl;
            }
        }
        // The same ±1.5% ripple as the skirt, scaling only the dress weight.
        float n = .985f + .015f * MathF.Cos(x * 90f + y * 3f);
        return dress * n;
    }

    // ---- puffed sleeve: a ribbon cuff with pearls at its end, gathered fabric with white dots and flower rows above ----
    /// <summary>Returns (W, H, colour RGBA, mask RGBA); fully opaque.</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawPuff(PartSpec spec)
    {
        const float h = 4f;  // cm around the sleeve per tile
        // Lengths below 4cm are drawn as 4cm; 4cm tiles at 48 texels per cm give W 192, with H
        // capped at 1024.
        var inflateS = Math.Max(4f, spec.LengthCm); int W = (int)(h * 48), H = Math.Min(1024, (int)MathF.Ceiling(inflateS * 48));
        // The fabric is a fifth white over the dress colour, so the mask holds a dress weight of
        // 0.8; the cuff carries only the ribbon weight.
        var fabric = Rgb.Lerp(Rgb.Dress, White, .2f); var ribbon = Rgb.Ribbon;
        // 12% of the sleeve's length; e.g. 0.72cm on a 6cm sleeve.
        float trim = .12f * inflateS;                      // the cuff band at the sleeve's end
        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                Rgb a = default;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        float fx = (x + (sx + .5f) / 2f) / 48f, yw = (y + (sy + .5f) / 2f) / H * inflateS, ch = inflateS - yw;
                        Rgb c;
                        if (ch < trim)
                        {
                            // ribbon cuff with a pearl every 0.8cm
                            float lat = MathF.Floor(fx / .8f) * .8f + .4f, bw = MathF.Min(.28f, trim * .3f);
                            // Beads every 0.8cm run along the cuff's middle, with radius 0.28cm or
                            // 30% of the cuff on short sleeves; the cuff darkens within 0.12cm of
                            // each edge.
                            c = PearlAt(fx - lat, ch - trim * .5f, bw) is Rgb p ? p : ribbon * (ch < .12f || ch > trim - .12f ? .82f : .985f + .015f * MathF.Cos(fx * 90));
                        }
                        else
                        {
                            // gathers fold the fabric near both ends of the sleeve
                            float ease = MathF.Max(MathF.Exp(-yw / 1.5f), MathF.Exp(-(ch - trim) / 1.2f));
                            // ease is 1 at either end and decays over a few cm; fold darkens by up
                            // to 14% in a 0.8cm cosine, so the gathers fade toward the middle.
                            float fold = 1f - .14f * ease * (.5f + .5f * MathF.Cos(2 * MathF.PI * fx / .8f));
                            c = fabric * fold * (.985f + .015f * MathF.Cos(fx * 90f + yw * 3f));
                            // small white dots on a staggered lattice
                            const float pitch = .433f;
                            // Rows use a 0.433cm pitch with 0.5cm spacing. Each dot has a 0.05cm
                            // radius and blends 70% toward White, which cuts its dress weight to
                            // 30%.
                            int row = (int)MathF.Floor(yw / pitch);
                            float stag = (row & 1) == 0 ? 0f : .25f;
                            float dx = fx - (MathF.Round((fx - stag) / .5f) * .5f + stag), dy = yw - (row + .5f) * pitch;
                            if (dx * dx + dy * dy < .05f * .05f) c = Rgb.Lerp(c, White, .7f);
                            // Flowers keep 1.5cm clear of the top edge and of the cuff.
                            if (yw > 1.5f && ch > trim + 1.5f)
                            {
                                // white flowers in 2.6cm rows, alternately offset
                                int band = (int)MathF.Floor(yw / 2.6f);
                                // Even bands centre flowers at 1cm and odd bands at 3cm, each
                                // repeated 4cm to either side, so they meet across the 4cm tile's
                                // wrap.
                                float by = (band + .5f) * 2.6f, off = (band & 1) == 0 ? 1f : 3f;
                                foreach (var fcx in new[] { off - 4f, off, off + 4f })
                                    if (FlowerAt(fx - fcx, yw - by, White, .6f) is Rgb fl) { c = fl; break; }
                            }
                        }
                        // Every tap is opaque, so Put later receives the same sum for both
                        // averages.
                        a += c;
                    }
                Put(px, wt, y * W + x, a, 4, a, 4);
            }
        return (W, H, px, wt);
    }

    /// <summary>The neck/cuff ribbon: a 32x256 strip in the ribbon colour with a darker band near each edge.</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawRibbon()
    {
        // Ignores geometry; every ribbon part gets this same strip.
        const int W = 32, H = 256; var rb = Rgb.Ribbon;   // the dress's own hue, ribbon-lifted
        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int y = 0; y < H; y++)
        {
            // arc runs 0..1 down the strip; rows 3.5-6.5% from either end are darkened to 82%.
            float arc = (y + .5f) / H, rel = arc is > .035f and < .065f || arc is > .935f and < .965f ? .82f : 1f
                , n = .985f + .015f * MathF.Cos(arc * 260f);
            // The colour image stays black, and the mask's green carries rel times n.
            var c = rb * (rel * n);
            // One sample per texel, passed as a single fully covered tap.
            for (int x = 0; x < W; x++) Put(px, wt, y * W + x, c, 1, c, 1);
        }
        return (W, H, px, wt);
    }

    /// <summary>The pearl mesh's texture: plain opaque pearl colour.</summary>
    private static (int W, int H, Rgba32[] sRGB, Rgba32[] raw) DrawPearl()
    {
        // A uniform 16x16 of the fixed Pearl colour with zero weights, so the dress colour never
        // tints it.
        const int W = 16, H = 16;
        var px = new Rgba32[W * H]; var wt = new Rgba32[W * H];
        for (int i = 0; i < px.Length; i++) Put(px, wt, i, Pearl, 1, Pearl, 1);
        return (W, H, px, wt);
    }
    #endregion

    #endregion

    /// <summary>
    /// Scales to 0..255, rounds and clamps, so values above 1 saturate at 255; e.g. 0.5 gives 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
}
