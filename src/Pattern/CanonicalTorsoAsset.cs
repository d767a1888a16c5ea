/*
 * Saves a reference torso as a JSON file named by its body id, and loads it back only when the
 * schema version and body id match. It can also build a runtime copy stretched to a target height.
 * The stretch keeps everything at or below the ankle fixed, scales heights up to the neck linearly,
 * so the ankle-to-neck span fills the target height minus the native head length, and moves heights
 * above the neck with the neck, so the head keeps its native length. Landmark heights
 * in BaseEmpties are warped the same way. The exception is arm landmarks when arms do not follow
 * the torso ratio: they shift by the shoulder's displacement instead.
 */
using System.Text.Json;
using NorroRia.Storage;

namespace NorroRia.Pattern;

/// <summary>基準トルソから変形計算に必要な部分だけを保存した、リビルド後も参照できる資産。</summary>
public sealed class CanonicalTorsoAsset
{
    public required int SchemaVersion { get; init; }
    public required string BodyId { get; init; }
    public required double NativeHeightCm { get; init; }
    public required bool ArmsFollowTorsoRatio { get; init; }
    public required BasicTorsoFile Torso { get; init; }
    public required Dictionary<string, double[]> BaseEmpties { get; init; }
}

/// <summary>現在の身長に対して保存済みトルソを展開した実行時トルソ。</summary>
public sealed record CanonicalTorsoRuntime(BasicTorsoFile Torso, Dictionary<string, double[]> BaseEmpties);

/// <summary>基準トルソ資産の保存、読込、身長展開を行う。</summary>
public static class CanonicalTorsoLibrary
{
    /// <summary>
    /// Loading rejects any file whose stored version differs from this value.
    /// </summary>
    private const int SchemaVersion = 1;
    private static string RootDirectory =>
        Path.Combine(AppStoragePaths.Library, "canonical_torsos");

    public static async Task SaveAsync(string bodyId, double nativeHeightCm,
        bool armsFollowTorsoRatio, BasicTorsoFile torso,
        Dictionary<string, double[]> baseEmpties)
    {
        Directory.CreateDirectory(RootDirectory);
        var asset = new CanonicalTorsoAsset
        {
            SchemaVersion = SchemaVersion,
            BodyId = bodyId,
            NativeHeightCm = nativeHeightCm,
            ArmsFollowTorsoRatio = armsFollowTorsoRatio,
            Torso = torso,
            BaseEmpties = baseEmpties
        };
        var path = Path.Combine(RootDirectory, bodyId + ".json");
        // File.Create replaces an existing file for the same body id.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, asset,
            new JsonSerializerOptions { WriteIndented = true });
    }

    public static async Task<CanonicalTorsoAsset?> LoadAsync(string bodyId)
    {
        var path = Path.Combine(RootDirectory, bodyId + ".json");
        if (!File.Exists(path)) return null;

        await using var stream = File.OpenRead(path);
        // Both sides use default serializer options, so property names round-trip unchanged. A
        // file lacking a required property makes deserialization throw rather than return null.
        var asset = await JsonSerializer.DeserializeAsync<CanonicalTorsoAsset>(stream);
        // A file whose stored body id differs from the requested one is treated as absent.
        if (asset == null || asset.SchemaVersion != SchemaVersion || asset.BodyId != bodyId)
            return null;
        return asset;
    }

    /// <summary>足首より上を首下の長さの比で伸縮し、目標身長に合わせたトルソとランドマークを作る。</summary>
    public static CanonicalTorsoRuntime CreateRuntime(
        CanonicalTorsoAsset asset, double targetHeightCm)
    {
        var anchors = asset.Torso.WarpAnchors;
        var nativeHeight = asset.NativeHeightCm;
        if (nativeHeight <= 0 || targetHeightCm <= 0)
            throw new InvalidOperationException("基準身長または目標身長が不正です");

        var ankle = anchors.AnkleYCm;
        var neck = anchors.NeckYCm;
        var headTop = anchors.HeadTopYCm;
        var nativeControl = neck - ankle;
        var nativeHead = headTop - neck;
        // Example: ankle 8, neck 140, head top 160 and target 170 give a native span of 132 and a
        // head of 20. The target span is 170 − 8 − 20 = 142, the factor is 142/132 ≈ 1.076, and
        // the neck warps to 8 + 132 × 1.076 = 150.
        var targetControl = targetHeightCm - ankle - nativeHead;
        if (nativeControl <= 0.1 || targetControl <= 0.1)
            throw new InvalidOperationException("身長ワープに必要な足首・首・頭頂アンカーが不正です");

        // 身長が基準と同じなら伸縮しない。
        var factor = Math.Abs(targetHeightCm - nativeHeight) < 0.01
            ? 1.0 : targetControl / nativeControl;

        // The ankle is a fixed point: heights at or below it are unchanged, heights up to the neck
        // scale by the factor from the ankle, and heights above the neck keep their distance from
        // it, so the head top in the example lands on 150 + 20 = 170.
        double WarpHeightCm(double value)
            => value <= ankle ? value : ankle + (Math.Min(value, neck) - ankle) * factor + Math.Max(0, value - neck);

        var warpedAnchors = new WarpAnchors
        {
            AnkleYCm = WarpHeightCm(anchors.AnkleYCm),
            NeckYCm = WarpHeightCm(anchors.NeckYCm),
            HeadTopYCm = WarpHeightCm(anchors.HeadTopYCm)
        };
        var torso = new BasicTorsoFile
        {
            WarpAnchors = warpedAnchors,
            Landmarks = asset.Torso.Landmarks.ToDictionary(
                pair => pair.Key,
                pair => new Landmark { T = pair.Value.T, CircumferenceCm = pair.Value.CircumferenceCm }),
            CrossSections = asset.Torso.CrossSections,
            LegLandmarks = asset.Torso.LegLandmarks?.ToDictionary(
                pair => pair.Key,
                pair => new Landmark { T = pair.Value.T, CircumferenceCm = pair.Value.CircumferenceCm }),
            LegCrossSections = asset.Torso.LegCrossSections
        };

        // 腕を比率に追従させない場合、腕のランドマークは肩の移動量だけ平行移動する。
        var legacyShoulderT = FindHeightCm(asset.BaseEmpties, "Shoulder_center_L", "Shoulder_L");
        // This lookup runs even when arms follow the ratio, so an asset lacking both shoulder
        // names always throws here.
        var legacyShoulderSkeleton = WarpHeightCm(legacyShoulderT);
        // Example with the factor above: a shoulder at 135 warps to about 144.6, an offset of
        // about 9.6. An elbow at 105 then moves to about 114.6 instead of the warped 112.4.
        var archiveShoulderOffset = legacyShoulderSkeleton - legacyShoulderT;
        var baseEmpties = new Dictionary<string, double[]>(asset.BaseEmpties.Count);
        foreach (var (name, xyz) in asset.BaseEmpties)
        {
            if (xyz.Length < 3)
                throw new InvalidOperationException($"基準トルソ資産のランドマーク座標が不正です: {name}");
            // Z is multiplied by 100 to share the anchors' centimetre scale and divided back when
            // stored; X and Y are kept as they are.
            var oldCm = xyz[2] * 100.0;
            var newCm = IsArmLandmark(name) && !asset.ArmsFollowTorsoRatio
                ? oldCm + archiveShoulderOffset
                : WarpHeightCm(oldCm);
            baseEmpties[name] = [xyz[0], xyz[1], newCm / 100.0];
        }

        return new CanonicalTorsoRuntime(torso, baseEmpties);
    }

    private static double FindHeightCm(
        Dictionary<string, double[]> empties, string preferred, string fallback)
    {
        if (empties.TryGetValue(preferred, out var point) && point.Length >= 3)
            return point[2] * 100.0;
        if (empties.TryGetValue(fallback, out point) && point.Length >= 3)
            return point[2] * 100.0;
        throw new InvalidOperationException("基準トルソ資産に肩ランドマークがありません");
    }

    private static bool IsArmLandmark(string name)
    {
        // Names are matched as substrings, and only "finger" ignores case. Shoulder names count as
        // arm landmarks too, so the shoulder itself lands at its warped height.
        return name.Contains("Shoulder", StringComparison.Ordinal)
            || name.Contains("Elbow", StringComparison.Ordinal)
            || name.Contains("Wrist", StringComparison.Ordinal)
            || name.Contains("finger", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Thumb", StringComparison.Ordinal);
    }
}
