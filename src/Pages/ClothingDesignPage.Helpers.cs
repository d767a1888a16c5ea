/*
 * Small helpers of the clothing design page: number and JSON reads, the fabric design as stored
 * with a size preset, the fabric pixels handed to the saved drape state, nearest-vertex UV
 * lookups on a panel, and the fields of the row layout
 * helper RowLayout that DrawPatternPieces fills. Pattern space is Z-up in metres; engine space is Y-up
 * in centimetres.
 */
using System.Globalization;
using System.Text.Json;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // 型紙シートの段組みで共有する値
    private sealed partial class RowLayout
    {
        public ClothingDesignPage page;
        public Func<PatternPiece, (double U, double V, double W, double H)> pieceBounds;
        public Func<IReadOnlyList<PatternPiece>, double> rowWidth;
        public double totalWidth;
        public double topBaseV;
        public List<double> u = new List<double>();
        public List<double> v = new List<double>();
        public List<int[]> triangles = new List<int[]>();
        public List<(double U, double V)> markers = new List<(double U, double V)>();
        public List<(double U, double V)[]> rollOnPattern = new List<(double U, double V)[]>();
        public List<(double U, double V)[]> outlineOnPattern = new List<(double U, double V)[]>();
        public List<(double U, double V)> buttonsOnPattern = new List<(double U, double V)>();
        public List<(double U, double V)[]> lapelTriOnPattern = new List<(double U, double V)[]>();
        public List<string> drawnLapelChecks = new List<string>();
    }

    /// <summary>入力欄の数。読めなければ fallback。</summary>
    static double ParseD(string? text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) && double.IsFinite(d) ? d : fallback;

    /// <summary>
    /// A missing property or one that holds a non-string value, such as a number, gives null rather
    /// than text.
    /// </summary>
    static string? GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails for fractions like 1.5 and for values outside the int range, so those give
    /// 0, as do missing or non-number properties; a stored 0 looks the same.
    /// </summary>
    static int GetInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i) ? i : 0;

    /// <summary>按分点の横線の色：肩線より上はマゼンタ、脇下から肩線まではオレンジ、それ以外は白。</summary>
    static (float, float, float) DivisionRowColor(double z, double underarmZ, double shoulderZ)
    {
        // Bands are tested from the top down, so a z above both limits gets magenta. The 1e-9
        // tolerance lets a z that falls just short of a limit through rounding still count as on
        // it.
        if (z >= shoulderZ - 1e-9) return (1f, 0f, 1f);
        if (z >= underarmZ - 1e-9) return (1f, .55f, 0f);
        return (1f, 1f, 1f);
    }

    /// <summary>いま当てている布の設定（駒→見た目）。何も当てていなければ null。</summary>
    JsonElement? FabricDesignJson() =>
        _fabric.Count == 0 ? null : JsonSerializer.SerializeToElement(_fabric, FabricJson);

    /// <summary>寸法の組に入っていた布の設定を読み込む。null は全駒を標準に戻す。</summary>
    void LoadFabricDesign(JsonElement? design)
    {
        // Clearing first means panels absent from the new design fall back to the standard look. A
        // null or non-object design therefore leaves every panel standard.
        _fabric.Clear();
        if (design is { ValueKind: JsonValueKind.Object } d)
        {
            foreach (var p in d.EnumerateObject())
            {
                // Entries that are not JSON objects, including nulls, are skipped, so they never
                // reach the deserializer.
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                var look = p.Value.Deserialize<FabricLook>(FabricJson);
                if (look != null) _fabric[p.Name] = look;
            }
        }
        RefreshFabricTab();
        ScheduleFabricRepaint(300);
    }

    /// <summary>保存する駒の布の画素（描き直し済みのもの）と素材の粗さ。無ければ null。</summary>
    (Rgba32[] Pixels, int Width, int Height, float Roughness)? FabricForSave(string panelId)
    {
        // A pixel array that does not match W × H is treated like a missing entry. For example, a
        // 4 × 4 fabric must hold exactly 16 pixels, otherwise the result is null.
        if (!_fabricDone.TryGetValue(panelId, out var done) || done.Px.Length != done.W * done.H) return null;
        var material = FabricCatalog.MaterialOf(LookFor(panelId).Material);
        return (done.Px, done.W, done.H, material.Roughness);
    }

    /// <summary>3D の点に最も近い駒の頂点の UV。</summary>
    static (double, double) NearestUv(Vec3 p, IReadOnlyList<Vec3> verts3, double[] pu, double[] pv)
    {
        // Starting at -1 makes an empty vertex list return (0, 0). Because the test is strict, the
        // first of several equally near vertices wins.
        int best = -1;
        double bestSq = double.MaxValue;
        for (int i = 0; i < verts3.Count; i++)
        {
            // Squared distance orders vertices the same way as true distance, so no square root is
            // needed.
            double sq = (verts3[i] - p).LengthSquared();
            if (sq < bestSq) { bestSq = sq; best = i; }
        }
        return best >= 0 ? (pu[best], pv[best]) : (0d, 0d);
    }

    /// <summary>横 X・高さ Z に最も近い駒の頂点の UV（前後の Y は見ない）。</summary>
    static (double, double) UvAtLeftXZ(double x, double z, IReadOnlyList<Vec3> verts3, double[] pu, double[] pv)
    {
        int best = -1;
        double bestSq = double.MaxValue;
        for (int i = 0; i < verts3.Count; i++)
        {
            // Y is left out of the distance, so front and back vertices at the same X and Z tie,
            // and the lower index wins.
            double sq = (verts3[i].X - x) * (verts3[i].X - x) + (verts3[i].Z - z) * (verts3[i].Z - z);
            if (sq < bestSq) { bestSq = sq; best = i; }
        }
        return best >= 0 ? (pu[best], pv[best]) : (0d, 0d);
    }

    /// <summary>型紙 UV に最も近い前身頃の頂点の物理番号。</summary>
    static int NearestFrontPhysicsIndex(double u, double v, int[] frontPhysics, LscmResult frontUv, RbfxVector3[] worldVertices)
    {
        // Starting at 0 means that when no entry qualifies, frontPhysics[0] is returned. That
        // happens when n is 0 or every index is out of range, and indexing an empty frontPhysics
        // then throws.
        int best = 0;
        double bestSq = double.MaxValue;
        // Limiting the loop to the shortest of the three arrays keeps i valid in each of them.
        int n = Math.Min(frontPhysics.Length, Math.Min(frontUv.U.Length, frontUv.V.Length));
        for (int i = 0; i < n; i++)
        {
            // worldVertices is used only as a bound here, so entries that fall outside it are
            // never chosen.
            if (frontPhysics[i] < 0 || frontPhysics[i] >= worldVertices.Length) continue;
            double du = frontUv.U[i] - u, dv = frontUv.V[i] - v;
            double sq = du * du + dv * dv;
            if (sq < bestSq) { bestSq = sq; best = i; }
        }
        return frontPhysics[best];
    }
}
