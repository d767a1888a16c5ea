/*
 * The link a live desk shows as a QR so a phone can join as a remote board: the desk's candidate
 * LAN addresses, its receiver port, the shared key and the machine name, with a format version.
 * Make writes pocketactor://live?v=…&h=…&p=…&k=…&n=…; TryParse also reads the old norroria: scheme
 * and the https form on our domain (parameters in the fragment), and reports a link written by a
 * newer version apart from a broken one. IsPrivate tells LAN addresses from public ones.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NorroRia.Presentation;

/// <summary>ライブの板をつなぐリンク（QR の中身）。</summary>
public static class LiveLink
{
    /// <summary>この版が書き、読める形式の版。</summary>
    public const int Version = 1;
    public const string Path = "live";
    /// <summary>候補の住所はこの数まで。</summary>
    public const int MaxHosts = 6;

    /// <summary>つなぎ先。Form はどの形のリンクから読んだか（scheme・scheme_old・ours）。</summary>
    public sealed record Target(IReadOnlyList<string> Hosts, int Port, string Key, string Name, string Form);

    public static string Make(IReadOnlyList<string> hosts, int port, string key, string name)
    {
        var h = string.Join(",", hosts.Take(MaxHosts));
        return $"{PresLink.Scheme}://{Path}?v={Version.ToString(CultureInfo.InvariantCulture)}"
               + $"&h={Uri.EscapeDataString(h)}&p={port.ToString(CultureInfo.InvariantCulture)}"
               + $"&k={Uri.EscapeDataString(key)}&n={Uri.EscapeDataString(name)}";
    }

    /// <summary>ライブのリンクの形か（中身までは見ない）。</summary>
    public static bool IsLive(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        foreach (var s in PresLink.Schemes)
            if (text.StartsWith(s + "://" + Path, StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
               && PresLink.OurHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase)
               && u.AbsolutePath.TrimEnd('/') == "/" + Path;
    }

    /// <summary>リンクを読む。読めなければ Target は null で、理由と「新しい版の物か」を返す。</summary>
    public static (Target? Target, string? Why, bool TooNew) TryParse(string? text)
    {
        if (!IsLive(text)) return (null, "ライブのリンクでない", false);
        var uri = new Uri(text!.Trim());
        string form, query;
        if (uri.Scheme == Uri.UriSchemeHttps) { form = "ours"; query = uri.Fragment; }
        else { form = uri.Scheme == PresLink.Scheme ? "scheme" : "scheme_old"; query = uri.Query; }
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        // The first value of a repeated key wins, as in PresLink.
        foreach (var pair in query.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            var k = Uri.UnescapeDataString(kv[0]);
            if (!p.ContainsKey(k)) p[k] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        if (!p.TryGetValue("v", out var vText) || !int.TryParse(vText, NumberStyles.None, CultureInfo.InvariantCulture, out var v))
            return (null, "版（v）が無い", false);
        if (v > Version) return (null, $"新しい版のリンク（{v}、読めるのは {Version} まで）", true);
        var hosts = (p.GetValueOrDefault("h") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (hosts.Count == 0) return (null, "住所（h）が無い", false);
        if (hosts.Count > MaxHosts) return (null, $"住所が多すぎる（{hosts.Count}、{MaxHosts} まで）", false);
        var bad = hosts.FirstOrDefault(x => Uri.CheckHostName(x) is not (UriHostNameType.IPv4 or UriHostNameType.Dns));
        if (bad != null) return (null, "住所が読めない：" + bad, false);
        if (!int.TryParse(p.GetValueOrDefault("p"), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            return (null, "番号（p）が読めない", false);
        var key = p.GetValueOrDefault("k") ?? "";
        if (key.Length == 0) return (null, "鍵（k）が無い", false);
        return (new Target(hosts, port, key, p.GetValueOrDefault("n") ?? "", form), null, false);
    }

    /// <summary>LAN の中の住所か（10/8・172.16/12・192.168/16・169.254/16）。</summary>
    public static bool IsPrivate(IPAddress a)
    {
        if (a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        return b[0] == 10
               || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
               || (b[0] == 192 && b[1] == 168)
               || (b[0] == 169 && b[1] == 254);
    }
}
