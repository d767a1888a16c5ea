/*
 * Maps each viseme id except silence to a named morph with a scale, taking the U scale from a face
 * directory's settings when present. Evaluate sums the track's blended per-viseme weights into
 * per-morph weights. Ids that share a morph are merged, and the result is written into a caller's
 * dictionary by keeping the larger value. Openness then weighs those morph values by a fixed
 * per-morph gap table to estimate how far the mouth is open.
 */
namespace NorroRia.Motion;

/// <summary>
/// Maps the viseme ids of a <see cref="VisemeTrack"/> onto the face's mouth morphs for the
/// preview, and estimates the mouth opening those morphs produce.
/// </summary>
public sealed class VisemeMap
{
    /// <summary>Viseme id (<see cref="VisemeTrack.Ids"/>) -> (morph, full-strength scale).
    /// <c>sil</c> has no entry.</summary>
    public IReadOnlyDictionary<string, (string Morph, double Scale)> Entries { get; }

    /// <summary>The strength of <c>viseme_U</c> (face.json's <c>lipsync.u_strength</c>),
    /// clamped to 0..1.</summary>
    public double UStrength { get; }

    public string Source { get; }

    public static readonly VisemeMap Default = new VisemeMap(1.0, "既定");

    public VisemeMap(double uStrength, string source)
    {
        // Only the U entry depends on this value, so it is the one thing that differs between
        // maps.
        UStrength = Math.Clamp(uStrength, 0.0, 1.0);
        Source = source;
        Entries = new Dictionary<string, (string Morph, double Scale)>(StringComparer.Ordinal)
        {
            ["MBP"] = ("viseme_MBP", 1.0),
            ["A"] = ("mouthOpen", 0.8),
            ["E"] = ("viseme_E", 1.0),
            ["I"] = ("viseme_I", 1.0),
            ["O"] = ("viseme_O", 0.8),
            ["U"] = ("viseme_U", UStrength),
            ["FV"] = ("viseme_FV", 1.0),
        };
    }

    /// <summary>The distinct morph names <see cref="Evaluate"/> can write.</summary>
    public IEnumerable<string> Morphs => Entries.Values.Select(e => e.Morph).Distinct(StringComparer.Ordinal);

    /// <summary>The map for a face directory: face.json's <c>lipsync.u_strength</c> for U when
    /// present, <see cref="Default"/> otherwise.</summary>
    public static VisemeMap ForFaceDirectory(string faceDirectory)
    {
        // Every failure path, including a missing file, a read error or unparsable JSON, ends at
        // Default rather than throwing.
        if (faceDirectory is null) return Default;
        try
        {
            string path = Path.Combine(faceDirectory, "face.json");
            if (!File.Exists(path)) return Default;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("lipsync", out var ls)
                && ls.ValueKind == System.Text.Json.JsonValueKind.Object
                && ls.TryGetProperty("u_strength", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.Number)
                return new VisemeMap(u.GetDouble(), $"face.json（u_strength {u.GetDouble().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}）");
        }
        catch { /* a face directory that does not parse falls back to the defaults */ }
        return Default;
    }

    /// <summary>Writes the morph weights at time <paramref name="s"/> into
    /// <paramref name="morphs"/>: ids that share a morph are summed, clamped to 0..1, and the
    /// larger of that and the value already there is kept. Silence writes nothing.</summary>
    public void Evaluate(VisemeTrack track, double s, double blend, double scale, Dictionary<string, double> morphs)
    {
        string[] ids = VisemeTrack.Ids;
        // Accumulate adds into this buffer, so it relies on it starting at zero.
        Span<double> perViseme = stackalloc double[ids.Length];
        track.Accumulate(s, blend, perViseme);
        Span<double> perMorph = stackalloc double[ids.Length];   // summed at the first id using the morph
        // Starts at 1 so silence, index 0, never contributes.
        for (int i = 1; i < ids.Length; i++)
        {
            if (perViseme[i] <= 0.0 || !Entries.TryGetValue(ids[i], out var entry)) continue;
            double weight = perViseme[i] * entry.Scale * scale;
            // Finds the lowest index whose entry uses the same morph, so ids sharing a morph pile
            // into one slot. With the default map every morph is distinct, so j always ends at i.
            for (int j = 1; j <= i; j++)
            {
                if (Entries.TryGetValue(ids[j], out var first) && first.Morph == entry.Morph)
                {
                    perMorph[j] += weight;
                    break;
                }
            }
        }
        for (int j = 1; j < ids.Length; j++)
        {
            if (perMorph[j] <= 0.0) continue;
            string morph = Entries[ids[j]].Morph;
            // Clamping happens after summing. The Max means a weight already in the dictionary is
            // never lowered here, so values can only drop if the caller clears or resets the entry
            // between calls.
            morphs[morph] = Math.Max(morphs.GetValueOrDefault(morph), Math.Clamp(perMorph[j], 0.0, 1.0));
        }
    }

    /// <summary>Mouth opening per unit weight of each morph, relative to <c>mouthOpen</c>.</summary>
    public static readonly IReadOnlyDictionary<string, double> GapPerWeight = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["mouthOpen"] = 1.0,
        ["viseme_O"] = 0.8506493506493507,
        ["viseme_FV"] = 0.30194805194805197,
        ["viseme_I"] = 0.1396103896103896,
        ["viseme_E"] = 0.09740259740259741,
        ["viseme_U"] = 0.048701298701298704,
        ["viseme_MBP"] = 0.0,
    };

    /// <summary>Σ gap per unit × weight over the morphs: the mouth opening they produce.</summary>
    public static double Openness(IReadOnlyDictionary<string, double> morphs) =>
        GapPerWeight.Sum(p => p.Value * morphs.GetValueOrDefault(p.Key));
}
