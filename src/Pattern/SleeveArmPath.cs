/*
 * Reads the shoulder, elbow and wrist points of one arm from named empties and copies them into
 * the parameter set in centimetres. Read gets them back in metres. FullLengthM adds the two arm
 * segments and an optional cuff allowance when sleeve.fullLength is set. The coordinates
 * round-trip through JsonElement numbers so they live alongside the other parameter values.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>袖の腕中心線（肩・肘・手首）。単位は m。</summary>
public static class SleeveArmPath
{
    /// <summary>
    /// 片側の肩・肘・手首を読み、X を肘が正の側になるよう揃え、Y を反転する。
    /// </summary>
    private static (Vec3 Shoulder, Vec3 Elbow, Vec3 Wrist)? Side(IReadOnlyDictionary<string, double[]> empties, string side)
    {
        // All three points must exist with at least three components. Otherwise this side is
        // skipped.
        if (!empties.TryGetValue("Shoulder_" + side, out var s) || !empties.TryGetValue("Elbow_" + side, out var e)
            || !empties.TryGetValue("Wrist_" + side, out var w)
            || s.Length < 3 || e.Length < 3 || w.Length < 3)
            return null;
        // The sign is chosen from the elbow's X and applied to every point, so a right arm with
        // negative X mirrors onto the positive side.
        double sign = e[0] >= 0 ? 1.0 : -1.0;
        Vec3 Point(double[] v) => new(v[0] * sign, -v[1], v[2]);
        return (Point(s), Point(e), Point(w));
    }

    /// <summary>
    /// 袖丈が指定されているとき、左腕（無ければ右腕）の経路を cm で入力値へ入れる。
    /// </summary>
    public static ResolvedParameters Inject(ResolvedParameters parameters,
        IReadOnlyDictionary<string, double[]>? baseEmpties)
    {
        // Parameters come back unchanged when there are no empties, when sleeve.length is absent,
        // or when neither arm is complete. The left arm is tried first.
        if (baseEmpties is null || !parameters.Values.ContainsKey("sleeve.length")) return parameters;
        if ((Side(baseEmpties, "L") ?? Side(baseEmpties, "R")) is not { } arm) return parameters;

        // The values are copied into a new dictionary, so the incoming parameters are not
        // modified.
        var v = new Dictionary<string, JsonElement>(parameters.Values, StringComparer.Ordinal);
        void Put(string name, Vec3 point)
        {
            v["sleeve.arm." + name + "X"] = Number(point.X * 100);
            v["sleeve.arm." + name + "Y"] = Number(point.Y * 100);
            v["sleeve.arm." + name + "Z"] = Number(point.Z * 100);
        }
        Put("shoulder", arm.Shoulder);
        Put("elbow", arm.Elbow);
        Put("wrist", arm.Wrist);
        return new ResolvedParameters(v);
    }

    public static Vec3? Read(ResolvedParameters parameters, string name)
    {
        double? Get(string axis)
            => parameters.Values.TryGetValue("sleeve.arm." + name + axis, out var v)
               && v.ValueKind == JsonValueKind.Number ? v.GetDouble() / 100.0 : null;
        // A point is returned only if all three axes exist as JSON numbers. A missing or
        // non-numeric axis gives null.
        return Get("X") is { } x && Get("Y") is { } y && Get("Z") is { } z ? new Vec3(x, y, z) : null;
    }

    /// <summary>肩から手首先までの長さ。sleeve.fullLength が偽なら使わない。</summary>
    public static double? FullLengthM(ResolvedParameters parameters)
    {
        if (!parameters.GetBool("sleeve.fullLength", false)) return null;
        if (Read(parameters, "shoulder") is not { } shoulder
            || Read(parameters, "elbow") is not { } elbow
            || Read(parameters, "wrist") is not { } wrist) return null;
        double cuff = parameters.GetNumber("sleeve.cuffBeyondWrist", 0.0) / 100.0;
        // The result is at least 0.05 m. For example, with 30 cm from shoulder to elbow, 25 cm
        // from elbow to wrist and a 3 cm cuff, it returns 0.58 m.
        return Math.Max(0.05, (elbow - shoulder).Length() + (wrist - elbow).Length() + cuff);
    }

    /// <summary>
    /// Formats with "R" under the invariant culture so the number parses back exactly. Clone
    /// detaches the element from the parsed document.
    /// </summary>
    private static JsonElement Number(double value)
    {
        using var document = JsonDocument.Parse(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        return document.RootElement.Clone();
    }
}
