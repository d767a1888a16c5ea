/*
 * Small helpers of the page's own checks: the fabric-check log lines and counters, the progress
 * lines of the garment-save run, screenshot paths and picture differences, and waits on the
 * fabric repaint and pattern image counters. A picture difference is the share of pixels whose
 * colour differs by more than a small tolerance, so two identical captures give 0 and a file that
 * cannot be read counts as fully different.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    static void FLog(string m) => global::System.Console.WriteLine(m);
    static void FNg(string m) { _fng++; FLog("[FabricCheck] NG " + m); }
    static void FOk(string m) { _fok++; FLog("[FabricCheck] OK " + m); }

    /// <summary>
    /// 主な駒：当てる先に入っている最初の駒、無ければ最初の駒。
    /// </summary>
    string MainPiece
    {
        get
        {
            var ids = FabricPieceIds();
            var targets = FabricTargets();
            return ids.FirstOrDefault(targets.Contains) ?? ids.FirstOrDefault() ?? "front";
        }
    }

    /// <summary>
    /// 布を当てる駒：「全部」は全駒、「身頃」「袖」はその組の駒、「駒」は型紙で選んだ駒。
    /// </summary>
    HashSet<string> FabricTargets()
    {
        var ids = FabricPieceIds();
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            bool take = _fabricTarget switch
            {
                "body" => BodyPieces.Contains(id),
                "sleeve" => SleevePieces.Contains(id),
                "piece" => _fabricPicked.Contains(id),
                _ => true,
            };
            if (take) set.Add(id);
        }
        return set;
    }

    /// <summary>2 つの png の違う画素の割合（0〜1）。画が無い・読めなければ NaN（どの比べも偽で、その段は通らない）。</summary>
    static double ImageDiff(string a, string b)
    {
        try
        {
            if (!File.Exists(a) || !File.Exists(b)) return double.NaN;
            using var ia = SixLabors.ImageSharp.Image.Load<Rgba32>(a);
            using var ib = SixLabors.ImageSharp.Image.Load<Rgba32>(b);
            return PixelDiff(ia, ib);
        }
        catch (Exception e)
        {
            CLog("[ClothingCheck] 画を比べられない：" + e.Message);
            return double.NaN;
        }
    }

    /// <summary>2 つの画のバイト列（png）の違う画素の割合。片方だけ無ければ 1、両方無ければ 0。</summary>
    static double BytesDiff(byte[]? a, byte[]? b)
    {
        if (a == null && b == null) return 0.0;
        if (a == null || b == null) return 1.0;
        try
        {
            using var ia = SixLabors.ImageSharp.Image.Load<Rgba32>(a);
            using var ib = SixLabors.ImageSharp.Image.Load<Rgba32>(b);
            return PixelDiff(ia, ib);
        }
        catch (Exception)
        {
            return a.AsSpan().SequenceEqual(b) ? 0.0 : 1.0;
        }
    }

    static double PixelDiff(Image<Rgba32> a, Image<Rgba32> b)
    {
        // 大きさが違えば全部違うと見る
        if (a.Width != b.Width || a.Height != b.Height) return 1.0;
        long differ = 0, total = (long)a.Width * a.Height;
        if (total == 0) return 0.0;
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
            {
                var p = a[x, y]; var q = b[x, y];
                if (Math.Abs(p.R - q.R) > 8 || Math.Abs(p.G - q.G) > 8 || Math.Abs(p.B - q.B) > 8 || Math.Abs(p.A - q.A) > 8)
                    differ++;
            }
        return (double)differ / total;
    }

    /// <summary>3D の画を撮り、前の画との差を返す（前が無ければ差 0）。</summary>
    static async Task<(string, double)> Shot3DDiff(string name, string? previous = null)
    {
        // 描き終わるまで少し待つ
        await Task.Delay(600);
        Shot3D(name);
        string path = Path.Combine(_shots, name + "_3d.png");
        double diff = previous == null ? 0.0 : ImageDiff(previous, path);
        return (path, diff);
    }

    /// <summary>仕立ての画面の行で選び、場面が作り直されるのを待つ。</summary>
    static async Task Tailor(string row, string id)
    {
        if (DemoPage.Instance is not { } demo) { FNg("仕立ての画面が無い"); return; }
        if (!demo.PressPickForCheck(row, id)) FNg($"仕立て：{row} の {id} を押せない");
        await Task.Delay(2500);
    }

    /// <summary>仕立ての外見の garment_fabrics にある T シャツの指定。</summary>
    static JsonNode? TshirtFabricNode(DemoPage demo) => demo.TailorLookForCheck?["garment_fabrics"]?["tshirt"];

    /// <summary>T シャツの素材と柄の鍵（「素材|柄」）。指定が無ければ null。</summary>
    static string? GarmentFabricsKey(DemoPage demo)
    {
        if (TshirtFabricNode(demo) is not JsonObject node) return null;
        using var doc = JsonDocument.Parse(node.ToJsonString());
        return FabricCatalog.ParseChoice(doc.RootElement)?.Key;
    }

    /// <summary>生地の描き直しの数が before を越え、忙しくなくなるまで待つ。</summary>
    Task<bool> WaitFabricAsync(int before, double seconds) =>
        WaitAsync(() => _fabricRepaints > before && !FabricBusyForCheck, seconds);

    /// <summary>型紙の絵が描き直される（世代が進む）まで待つ。</summary>
    Task<bool> WaitPatternImageAsync(int before, double seconds) =>
        WaitAsync(() => _patternImageGen > before, seconds);
}
