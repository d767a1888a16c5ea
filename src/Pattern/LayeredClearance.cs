/*
 * Measures how far inner-layer vertices stick out beyond the torso cross-sections at hem, hip,
 * waist, underbust and underarm heights, and turns that into capped clearance additions in metres.
 * Measure derives each height from the warp anchors and landmarks. ThicknessAt takes a high
 * quantile of the outward offsets within a height band around each of those heights. Apply then
 * converts the results to centimetres and adds them to the resolved parameters.
 */
using System.Globalization;
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>
/// 着用層（内側の層）の厚みをゆとりに足す。
///
/// 測り方: 高さ帯に入る内側の層の頂点を体幹断面に当て、外向き半径方向に出た量の上位を取る
/// （分位点なので1頂点の外れ値を自ら切る）。
/// </summary>
public static class LayeredClearance
{
    /// <summary>高さ帯の幅（m）。</summary>
    public const double HeightBandM = 0.02;
    /// <summary>厚みの上位を取る分位。1点の外れ値を自ら切る。</summary>
    public const double Quantile = 0.9;
    /// <summary>部位ごとの上限（m）。</summary>
    public const double MaxAddM = 0.03;

    /// <summary>
    /// 高さ帯に入る内側の層の頂点を、体幹断面に当てて部位ごとの厚みを測る。
    /// </summary>
    public static (Dictionary<string, double> AddM, string? Why) Measure(
        BasicTorsoFile body, IReadOnlyList<Vec3> layerVerticesM, double? maxAddM = null)
    {
        // A caller-supplied cap replaces MaxAddM for every location, and keys in add are matched
        // ordinally.
        double max = maxAddM ?? MaxAddM;
        var add = new Dictionary<string, double>(StringComparer.Ordinal);
        if (layerVerticesM.Count == 0)
            return (add, "[LayeredClearance] 内側の層が空なので、ゆとりは足しません。");

        var a = body.WarpAnchors;
        // A landmark's T is a 0–1 fraction between the ankle and neck heights in centimetres; for
        // example ankle 8, neck 150 and T 0.5 give (8 + 71) / 100 = 0.79 m, while a missing
        // landmark gives NaN.
        double height(string name) => body.Landmarks.TryGetValue(name, out var l)
            ? (a.AnkleYCm + l.T * (a.NeckYCm - a.AnkleYCm)) / 100.0
            : double.NaN;
        (string Parameter, double Anchor)[] locations =
        [
            ("fit.clearanceHem",      body.CrossSections.Min(s => s.ZMeters(a))),
            ("fit.clearanceHip",      height("hip")),
            ("fit.clearanceWaist",    height("waist")),
            ("fit.clearanceUnderbust", height("underbust")),
            ("fit.clearanceUpper",    height("underarm")),
        ];

        var notes = new List<string>();
        foreach (var (parameter, zM) in locations)
        {
            // A skipped height leaves no key in add, so Apply later leaves that parameter
            // unchanged.
            if (double.IsNaN(zM)) continue;
            double raw = ThicknessAt(body, layerVerticesM, zM);
            double v = Math.Min(raw, max);           // 部位ごとの上限
            add[parameter] = v;
            notes.Add($"{parameter.Replace("fit.clearance", "")}(高さ{zM * 100:F0}cm)={v * 100:F2}cm"
                + (raw > v ? $"（実測{raw * 100:F2}cmを上限で切った）" : ""));
        }
        string desc = "[LayeredClearance] 内側の層の厚み（部位別クリアランスへの加算）: "
            + (notes.Count > 0 ? string.Join(" ", notes) : "測れる高さがありません");
        return (add, desc);
    }

    /// <summary>高さ帯のスラブ内の頂点を、最寄り断面の中心から外向きに当てた量の上位を取る。</summary>
    static double ThicknessAt(BasicTorsoFile body, IReadOnlyList<Vec3> layerVerticesM, double zM)
    {
        var anchors = body.WarpAnchors;
        // The cross-section nearest in height stands in for the body at zM; fewer than three loop
        // points cannot form a ring, so the thickness there counts as zero.
        var section = body.CrossSections.OrderBy(s => Math.Abs(s.ZMeters(anchors) - zM)).FirstOrDefault();
        if (section == null || section.LoopPtsCm.Length < 3) return 0;
        var ring = BodyRadiusProfile.FromLoop(
            section.LoopPtsCm.Select(p => (p[0] / 100, p[1] / 100)).ToArray());

        var outward = new List<double>();
        foreach (var v in layerVerticesM)
        {
            // Vertices within 0.02 m above or below zM count, so the slab is 4 cm thick.
            if (Math.Abs(v.Z - zM) > HeightBandM) continue;
            double dx = v.X - ring.CenterXM;
            double dy = v.Y - ring.CenterYM;
            // Atan2(dx, dy) measures the angle from the Y axis toward X; the horizontal distance
            // minus the ring radius at that angle is the outward offset, and vertices inside the
            // body are ignored.
            double theta = Math.Atan2(dx, dy);
            double horizontal = Math.Sqrt(dx * dx + dy * dy);
            double d = horizontal - ring.RadiusAt(theta);
            if (d > 0) outward.Add(d);
        }
        if (outward.Count == 0) return 0;
        outward.Sort();
        // With 20 outward values the index is floor(20 × 0.9) = 18, the second largest; the clamp
        // keeps a single value at index 0.
        int i = Math.Clamp((int)(outward.Count * Quantile), 0, outward.Count - 1);
        return outward[i];
    }

    /// <summary>ゆとり（cm）に加算量（m）を足す。</summary>
    public static ResolvedParameters Apply(ResolvedParameters parameters, IReadOnlyDictionary<string, double> addM)
    {
        if (addM.Count == 0) return parameters;
        // The values are copied into a new dictionary, so the input parameters object is not
        // modified.
        var values = new Dictionary<string, JsonElement>(parameters.Values, StringComparer.Ordinal);
        foreach (var (key, more) in addM)
        {
            // A missing or non-numeric entry counts as 0 and is replaced by a number.
            double current = values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
            // The metre addition becomes centimetres; round-trip invariant formatting gives
            // parseable JSON, and Clone detaches the element from the temporary document.
            using var doc = JsonDocument.Parse((current + more * 100.0).ToString("R", CultureInfo.InvariantCulture));
            values[key] = doc.RootElement.Clone();
        }
        return new ResolvedParameters(values);
    }
}
