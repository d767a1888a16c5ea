/*
 * Reads a timed list of viseme keys from JSON, rejecting rows that are malformed, use an unknown
 * id or go back in time, and clamping weights. It caches key times and viseme indices in parallel
 * arrays. Accumulate uses them to turn the held-until-next-key intervals into smoothstep-blended
 * shares that sum to the key weights. HeldAt gives the hard, unblended key at a time.
 * DistanceToBoundary and Describe are read-only queries over the same arrays.
 */
using System.Globalization;
using System.Text.Json;

namespace NorroRia.Motion;

/// <summary>
/// A timed viseme track: a JSON array of keys <c>{t, v, w}</c> (or <c>{"keys": [ … ]}</c>).
/// <c>t</c> is in seconds, <c>v</c> is one of <see cref="Ids"/>, and the optional
/// <c>w</c> (0..1, default 1) scales the key. Each key holds its viseme until the next key,
/// and the last key holds on. Keys must be in time order.
/// </summary>
public sealed class VisemeTrack
{
    /// <summary>The viseme vocabulary; index 0 is silence.</summary>
    public static readonly string[] Ids = { "sil", "MBP", "A", "E", "I", "O", "U", "FV" };

    public readonly record struct Key(double T, string V, double W);

    public IReadOnlyList<Key> Keys => _keys;
    readonly Key[] _keys;

    /// <summary>Flattened copies of the keys for <see cref="Accumulate"/>: a sweep reads these
    /// two parallel arrays instead of striding across the record struct and calling
    /// <c>Array.IndexOf</c> once per key per frame.</summary>
    readonly double[] _t;
    /// <summary>
    /// Never negative, because Parse only admits ids found in Ids and the constructor is private.
    /// </summary>
    readonly int[] _v;                       // index into Ids, per key

    VisemeTrack(Key[] keys)
    {
        _keys = keys;
        _t = keys.Select(k => k.T).ToArray();
        _v = keys.Select(k => Array.IndexOf(Ids, k.V)).ToArray();
    }

    /// <summary>Seconds of the last key, 0 when there are none.</summary>
    public double LastKeySeconds => _t.Length == 0 ? 0.0 : _t[^1];

    /// <summary>Reads the track; <paramref name="problems"/> collects every problem. Bad rows
    /// are skipped, and anything but an array gives an empty track.</summary>
    public static VisemeTrack Parse(string json, List<string> problems)
    {
        // Malformed JSON makes JsonDocument.Parse throw, and nothing here catches it, so only
        // well-formed input reaches the row checks.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("keys", out var packed))
            root = packed;                      // also accepts {"keys": [ … ]}
        var keys = new List<Key>();
        if (root.ValueKind != JsonValueKind.Array)
        {
            problems.Add("口形素の列は配列 [{t, v, w}] で書く");
            return new VisemeTrack(Array.Empty<Key>());
        }
        int row = 0;
        foreach (var item in root.EnumerateArray())
        {
            row++;
            // Any row failing these shape checks is reported and skipped, so later rows are still
            // read.
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.Number ||
                !item.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.String)
            {
                problems.Add($"口形素の列 {row} 行目：t（数）と v（口形素）が要る");
                continue;
            }
            string id = v.GetString()!;
            if (Array.IndexOf(Ids, id) < 0)
            {
                problems.Add($"口形素の列 {row} 行目：口形素「{id}」は無い（{string.Join("・", Ids)}）");
                continue;
            }
            // A missing or non-numeric w silently becomes 1; an out-of-range numeric w is reported
            // but the row is kept, clamped.
            double w = item.TryGetProperty("w", out var wv) && wv.ValueKind == JsonValueKind.Number ? wv.GetDouble() : 1.0;
            if (w < 0.0 || w > 1.0)
                problems.Add($"口形素の列 {row} 行目：w {w.ToString(CultureInfo.InvariantCulture)} は 0〜1 の外（0〜1 に切る）");
            double time = t.GetDouble();
            // Compared with the last accepted key, not the previous row, so a skipped row never
            // shifts the order check; equal times are allowed.
            if (keys.Count > 0 && time < keys[^1].T)
            {
                problems.Add($"口形素の列 {row} 行目：t {time.ToString(CultureInfo.InvariantCulture)} が前の行より前（時刻の順に並べる）");
                continue;
            }
            keys.Add(new Key(time, id, Math.Clamp(w, 0.0, 1.0)));
        }
        return new VisemeTrack(keys.ToArray());
    }

    public static VisemeTrack FromFile(string path, List<string> problems) =>
        Parse(File.ReadAllText(path), problems);

    /// <summary>One key's share of the mouth at time <paramref name="s"/>, in 0..1: its
    /// interval <c>[t_i, t_{i+1})</c> (the last one open-ended) smoothed over
    /// <paramref name="blend"/> seconds, so neighbouring shares always add up.</summary>
    double Share(int i, double s, double blend)
    {
        // Keys are sorted, so start ≥ end and the share is never negative. Example: keys at 0 and
        // 1, blend 0.2, s = 1.0 gives key 0 a share of 1 − 0.5 = 0.5 and key 1 a share of 0.5 − 0
        // = 0.5. Two keys at the same time give the earlier one a share of 0.
        double start = Cdf(s - _t[i], blend);
        double end = i + 1 < _t.Length ? Cdf(s - _t[i + 1], blend) : 0.0;   // the last key holds on
        return start - end;
    }

    /// <summary>Smoothstep ramp from 0 to 1 over <c>[-blend/2, +blend/2]</c>; a hard step when
    /// <paramref name="blend"/> is not positive. The share of interval [left, right) is
    /// <c>Cdf(s - left) − Cdf(s - right)</c>.</summary>
    static double Cdf(double x, double blend)
    {
        if (blend <= 0.0) return x >= 0.0 ? 1.0 : 0.0;
        // u maps the ramp onto 0..1; with blend 0.2, x = 0.05 gives u = 0.75 and 0.5625 × 1.5 =
        // 0.84375.
        double u = x / blend + 0.5;
        if (u <= 0.0) return 0.0;
        if (u >= 1.0) return 1.0;
        return u * u * (3.0 - 2.0 * u);
    }

    /// <summary>Adds each viseme's weight at time <paramref name="s"/> onto
    /// <paramref name="perViseme"/> (indexed by <c>VisemeTrack.Ids</c>; add, never assign —
    /// the caller zeroes the buffer first). Only the few keys whose window can be live are
    /// visited (binary search + a short backward walk).</summary>
    public void Accumulate(double s, double blend, Span<double> perViseme)
    {
        if (_t.Length == 0 || double.IsNaN(s)) return;
        double half = Math.Max(0.0, blend) / 2.0;
        // last interval whose left edge is at or before the window's right half-edge
        int lo = 0, hi = _t.Length - 1, last = -1;
        // Keys starting after s + half cannot have begun ramping in yet, so the search bounds the
        // walk on the right.
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (_t[mid] <= s + half) { last = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        for (int i = last; i >= 0; i--)
        {
            double v = Share(i, s, blend);
            if (v > 0.0) perViseme[_v[i]] += v * _keys[i].W;
            // Once a key's start is at least half behind s, its start Cdf is 1. The interval
            // before it ends at that key, so its end Cdf is also 1 and its share is 0.
            if (_t[i] <= s - half) break;        // every interval further left has share 0 too
        }
    }

    /// <summary>The key held at time <paramref name="s"/> (the last whose <c>T ≤ s</c>), or
    /// null before the first key.</summary>
    public Key? HeldAt(double s)
    {
        // Ties resolve to the last of several equal times, because the search keeps moving right
        // while T ≤ s.
        int lo = 0, hi = _t.Length - 1, best = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (_t[mid] <= s) { best = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return best >= 0 ? _keys[best] : null;
    }

    /// <summary>Seconds from <paramref name="s"/> to the nearest key; infinity for an empty track.</summary>
    public double DistanceToBoundary(double s)
    {
        double nearest = double.PositiveInfinity;
        // A linear scan over every key; it does not rely on the sort.
        foreach (double t in _t)
            nearest = Math.Min(nearest, Math.Abs(s - t));
        return nearest;
    }

    /// <summary>Per id: how many keys it has — display only.</summary>
    public string Describe()
    {
        // Counts are listed in Ids order, and ids with no keys are left out.
        var counts = Ids.Select(id => (id, n: _keys.Count(k => k.V == id)))
            .Where(x => x.n > 0)
            .Select(x => $"{x.id} {x.n}");
        return _keys.Length > 0
            ? string.Format(CultureInfo.InvariantCulture,
                "行 {0}（{1:0.000}〜{2:0.000}秒、{3}）",
                _keys.Length, _t[0], _t[^1], string.Join("・", counts))
            : "行 0";
    }
}
