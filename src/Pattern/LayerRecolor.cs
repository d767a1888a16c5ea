/*
 * Snaps each pixel of a texture image to a fixed replacement colour when it lies close enough to
 * one of several key colours. The image is the one named by the first texture tag in a material
 * file. Recolor reads that file, passes every pixel through MapPixel, saves the result as a PNG
 * and writes a copy of the material file pointing at it, both named with a shared serial number.
 * Any failure gives null. LayerTuckResult only formats a summary of exposed area before and after
 * moving inner points.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;
using SixLabors.ImageSharp.Processing;
using System.Text.RegularExpressions;

namespace NorroRia.Pattern;

public sealed record LayerTuckResult(double BeforeCm2, double AfterCm2, double TotalCm2, int Moved, double MaxMoveCm, double UncoverableCm2 = 0, int BlockedByBody = 0, int HitCap = 0)
{
    /// <summary>
    /// The percentage falls back to 0 when TotalCm2 is zero, and MaxMoveCm is multiplied by ten to
    /// print millimetres.
    /// </summary>
    public override string ToString() =>
        $"内側を押し込んだ: 露出 {BeforeCm2:F1}→{AfterCm2:F1}/{TotalCm2:F0}cm²" +
        $"（{(TotalCm2 > 0 ? AfterCm2 * 100 / TotalCm2 : 0):F0}%、{Moved}点を最大{MaxMoveCm * 10:F1}mm内側へ）" +
        $"\n    うち{UncoverableCm2:F0}cm²は**覆うものが無い場所**（前開きの隙間など）で、" +
        "押し込んでも隠れないので触っていない" +
        $"\n    直せなかった内訳: 体に当たって止まった={BlockedByBody}点 / 上限まで動かした={HitCap}点" +
        "（体に当たる方が多ければ、押し込みでは直らない＝外側を大きくするしかない）";
};

public static class LayerRecolor
{
    /// <summary>
    /// Keys are tried in order, and on equal distances the earlier entry wins because MapPixel
    /// replaces only on a strictly smaller distance.
    /// </summary>
    static readonly (Rgb24 Key, Rgb24 New)[] Map =
    [
        (new Rgb24(224, 224, 224), new Rgb24(255, 225, 0)),
        (new Rgb24(255, 255, 255), new Rgb24(255, 225, 0)),
        (new Rgb24(0, 0, 0), new Rgb24(220, 30, 30)),
        (new Rgb24(32, 64, 160), new Rgb24(150, 40, 190)),
        (new Rgb24(40, 140, 70), new Rgb24(240, 130, 20)),
    ];
    const int MaxDistance = 110;

    static int _serial;

    public static string? Recolor(string materialPath, string outputDirectory)
    {
        try
        {
            if (File.Exists(materialPath) is false)
            {
                return null;
            }

            string file = File.ReadAllText(materialPath);
            var match = Regex.Match(file, "<texture[^>]*name=\"([^\"]+)\"");
            if (match.Success is false)
            {
                return null;
            }

            string source = match.Groups[1].Value;
            if (File.Exists(source) is false)
            {
                return null;
            }

            Directory.CreateDirectory(outputDirectory);
            string name = Path.GetFileNameWithoutExtension(source);
            // Interlocked keeps serials distinct across concurrent calls, so outputs in one
            // process never share a name; the count restarts at 1 in each process.
            int serial = Interlocked.Increment(ref _serial);
            string pngPath = Path.Combine(outputDirectory, $"{name}_layer{serial}.png");
            string xmlPath = Path.Combine(outputDirectory, $"{name}_layer{serial}.xml");

            using (var image = Image.Load<Rgb24>(source))
            {
                image.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < row.Length; x++)
                        {
                            row[x] = MapPixel(row[x]);
                        }
                    }
                });
                image.Save(pngPath);
            }

            // Every occurrence of the texture path text is replaced, not only the attribute value.
            string text = file.Replace(source, pngPath);
            File.WriteAllText(xmlPath, text);
            return xmlPath;
        }
        catch
        {
            return null;
        }
    }

    static Rgb24 MapPixel(Rgb24 p)
    {
        int best = -1, bestDistance = int.MaxValue;
        for (int i = 0; i < Map.Length; i++)
        {
            int r = p.R - Map[i].Key.R, g = p.G - Map[i].Key.G, b = p.B - Map[i].Key.B;
            int distance = r * r + g * g + b * b;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        // Squared distances avoid a square root, so (128,128,128) is 11252 from (40,140,70),
        // within 110² = 12100, and becomes (240,130,20).
        return best >= 0 && bestDistance <= MaxDistance * MaxDistance ? Map[best].New : p;
    }
}
