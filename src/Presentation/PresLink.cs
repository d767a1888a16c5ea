/*
 * Recognizes, parses and builds share links that carry a pack's https address in a "u" parameter
 * and an optional title in "t". IsForUs is a quick check on the scheme prefix or host, used to
 * decide whether to claim a link. TryParse validates the link fully, sending custom-scheme links
 * through their query and our-domain links through their fragment into FromParams. Make and
 * MakeScheme write the same parameters back out. Failures return a null result with a reason
 * instead of throwing.
 */
namespace NorroRia.Presentation;

public static class PresLink
{
    public const string Scheme = "pocketactor";
    public const string OldScheme = "norroria";
    public static readonly string[] Schemes = new[] { Scheme, OldScheme };

    public const string OurPath = "/p";

    private static IReadOnlyList<string>? _ourHosts;

    public static string OurDomain => "pocketactor.app";

    /// <summary>
    /// Built on first access and cached, so a later change to the environment variable is not
    /// picked up.
    /// </summary>
    public static IReadOnlyList<string> OurHosts => _ourHosts ??= BuildHosts();

    private static IReadOnlyList<string> BuildHosts()
    {
        var l = new List<string>();
        if (OurDomain.Length > 0) l.Add(OurDomain);
        var test = Environment.GetEnvironmentVariable("ATOI_PRES_TEST_HOST");
        // Only a DNS-style name is added, lowercased, so an IP literal or a malformed value is
        // ignored.
        if (!string.IsNullOrEmpty(test) && Uri.CheckHostName(test) == UriHostNameType.Dns)
            l.Add(test.ToLowerInvariant());
        return l;
    }

    public static bool IsForUs(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim();
        // Custom schemes match on their prefix alone; TryParse is what checks their shape.
        foreach (var s in Schemes)
            if (text.StartsWith(s + ":", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(text, UriKind.Absolute, out var u)
               && u.Scheme == Uri.UriSchemeHttps
               && OurHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);
    }

    public static (Parsed? Ok, string? Reason) TryParse(string? text, bool allowDirect)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, "空");
        text = text.Trim();

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return (null, "URL として読めない");

        if (Array.IndexOf(Schemes, uri.Scheme) >= 0)
        {
            if (!string.Equals(uri.Host, "p", StringComparison.OrdinalIgnoreCase)
                && !uri.AbsolutePath.TrimStart('/').Equals("p", StringComparison.OrdinalIgnoreCase))
                return (null, $"{uri.Scheme}:// の形が違う（p でない）");
            return FromParams(uri.Query, uri.Scheme == Scheme ? "scheme" : "scheme_old");
        }

        if (uri.Scheme == Uri.UriSchemeHttps
            && OurHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            // Trailing slashes are trimmed, so "/p/" passes but "/p/x" does not.
            if ((uri.AbsolutePath ?? "").TrimEnd('/') != OurPath)
                return (null, "我々のドメインの道が /p でない");
            // Fragment includes the leading '#', so a length of 1 or less means no parameters. A
            // query-style link gets its own reason because the query is never read.
            if (uri.Fragment.Length <= 1)
                return (null, uri.Query.Length > 1
                    ? "我々のドメインのリンクは #u=… の形（?u=… は読まない）"
                    : "包みの URL（u）が無い");
            return FromParams(uri.Fragment, "ours");
        }

        // Any other https address is taken to be the pack itself, and is accepted only when the
        // caller allows direct links.
        if (uri.Scheme == Uri.UriSchemeHttps)
            return allowDirect
                ? (new Parsed(uri, null, "direct"), null)
                : (null, "包みの URL そのものはアプリの中でだけ開ける");

        if (uri.Scheme == Uri.UriSchemeHttp)
            return (null, $"http の置き場は使えない（https だけ）");

        return (null, $"知らない始まり（{uri.Scheme}）");
    }

    private static (Parsed? Ok, string? Reason) FromParams(string query, string form)
    {
        string? uText = null, tText = null;
        // Each pair is split on '&' and then at its first '='. A key that appears again later is
        // ignored, because only the first value is kept.
        foreach (var pair in query.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            var k = Uri.UnescapeDataString(kv[0]);
            // '+' becomes a space before unescaping, so a literal plus must arrive as %2B.
            var v = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            if (k == "u" && uText == null) uText = v;
            else if (k == "t" && tText == null) tText = v;
        }
        if (string.IsNullOrEmpty(uText)) return (null, "包みの URL（u）が無い");
        if (!Uri.TryCreate(uText, UriKind.Absolute, out var inner))
            return (null, "包みの URL（u）が読めない");
        if (inner.Scheme == Uri.UriSchemeHttp)
            return (null, "http の置き場は使えない（https だけ）");
        if (inner.Scheme != Uri.UriSchemeHttps)
            return (null, $"包みの URL（u）が https でない（{inner.Scheme}）");
        // A blank title becomes null, and Form records which link shape was read.
        return (new Parsed(inner, string.IsNullOrWhiteSpace(tText) ? null : tText, form), null);
    }

    public static string Make(Uri packUrl, string? title = null, string? host = null)
    {
        var q = "u=" + Uri.EscapeDataString(packUrl.AbsoluteUri)
                + (string.IsNullOrWhiteSpace(title) ? "" : "&t=" + Uri.EscapeDataString(title));
        host ??= OurDomain.Length > 0 ? OurDomain : null;
        if (host is null)
            return MakeScheme(packUrl, title);
        // Web links carry the parameters in the fragment, which is where TryParse reads them for
        // our hosts.
        return $"https://{host}{OurPath}#{q}";
    }

    public static string MakeScheme(Uri packUrl, string? title = null)
        => $"{Scheme}://p?u={Uri.EscapeDataString(packUrl.AbsoluteUri)}"
           + (string.IsNullOrWhiteSpace(title) ? "" : "&t=" + Uri.EscapeDataString(title));

    public sealed record Parsed(Uri PackUrl, string? Title, string Form);
}
