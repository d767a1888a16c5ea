/*
 * Builds a redactor once from the app's saved project data, the account user name, a user-chosen
 * device name and the device's storage roots, then `Apply` runs a fixed chain of replacements over
 * a report's text. `Build` collects terms from file names and from JSON strings under the data
 * roots, and sorts them longest first. `Apply` masks storage roots and iOS container paths first,
 * then terms and user names, home folders, the path segments under masked roots, mail addresses,
 * URLs, keys and finally quotes. Later steps depend on placeholders left by earlier ones. `Counts`
 * keeps adding up across every `Apply` call on one instance.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorroRia.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace NorroRia.Diagnostics;

/// <summary>クラッシュ報告の本文から、利用者の名前・パス・メール・URL・鍵・引用を塗りつぶす。</summary>
public sealed partial class CrashRedact
{
    /// <summary>
    /// Terms are kept longest first and capped at 4000, so a long term is replaced whole before any
    /// shorter term inside it can split it.
    /// </summary>
    readonly List<string> _terms;
    readonly List<string> _userNames;
    /// <summary>
    /// Sorted by descending length, so that when one root is a prefix of another, the longer root
    /// is replaced first and leaves no tail behind.
    /// </summary>
    readonly List<(string Root, string Name)> _roots;

    /// <summary>集めた語の数。</summary>
    public int TermCount => _terms.Count;

    /// <summary>規則ごとに塗った数。</summary>
    public Dictionary<string, int> Counts { get; } = Rules.ToDictionary(r => r, _ => 0);

    /// <summary>
    /// These are the keys of `Counts`, and every rule name used by `Apply` must appear here, or its
    /// increment throws `KeyNotFoundException`.
    /// </summary>
    public static readonly string[] Rules =
        ["term", "user", "path", "mail", "url", "token", "quote"];

    /// <summary>利用者が付けた名前ではない、既定の機器名か。</summary>
    public static bool IsGenericDeviceName(string? name)
    {
        // A null or blank name counts as generic, so `Build` adds nothing for it.
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        if (name is "iPhone" or "iPad" or "iPod touch" or "localhost")
        {
            return true;
        }

        // Any exception while reading the model or manufacturer is swallowed, and the name then
        // counts as user-chosen.
        try
        {
            if (name == DeviceInfo.Current.Model || name == DeviceInfo.Current.Manufacturer)
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private CrashRedact(List<string> terms, List<string> userNames, List<(string Root, string Name)> roots)
    {
        _terms = terms;
        _userNames = userNames;
        _roots = roots;
    }

    /// <summary>
    /// Each extra root is scanned the same way as `DataRoot`, and a root that fails is logged and
    /// skipped without stopping the others. Extra terms shorter than 2 characters are dropped.
    /// </summary>
    public static CrashRedact Build(IEnumerable<string>? extraRoots = null, IEnumerable<string>? extraTerms = null)
    {
        var terms = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in new[] { AppStoragePaths.DataRoot }.Concat(extraRoots ?? []))
        {
            try
            {
                CollectTerms(root, terms);
            }
            catch (Exception x)
            {
                Console.WriteLine($"[CrashUp] 名前を集められない：{x.GetType().Name}");
            }
        }
        foreach (var t in extraTerms ?? [])
        {
            if (t.Length >= 2)
            {
                terms.Add(t);
            }
        }

        // 短い名前が長い名前を**切り刻む**ので、長い方から塗る
        var users = new List<string>();
        try { Add(Environment.UserName); } catch { }
        try
        {
            // 機種名は**利用者が付ける場合が多い**。生の値のまま持たない
            if (!IsGenericDeviceName(DeviceInfo.Current.Name))
            {
                Add(DeviceInfo.Current.Name);
            }
        }
        catch { }

        var roots = new List<(string Root, string Name)>();
        Root(() => FileSystem.CacheDirectory, "<Cache>");
        Root(() => FileSystem.AppDataDirectory, "<AppData>");
        Root(() => Path.GetTempPath(), "<Temp>");
        // Longest root first, so nested roots are replaced from the inside out.
        roots.Sort((a, b) => b.Root.Length.CompareTo(a.Root.Length));

        // Ties in length are ordered ordinally, so the term list is the same on every run.
        // `Take(4000)` drops the shortest terms first.
        return new CrashRedact(
            terms.OrderByDescending(t => t.Length).ThenBy(t => t, StringComparer.Ordinal).Take(4000).ToList(),
            users, roots);

        // Drops null, single-character and repeated names. Every caller of `Count` needs a
        // non-empty string, and this check keeps user names non-empty.
        void Add(string? s)
        {
            if (s is not null && s.Length >= 2 && !users.Contains(s))
            {
                users.Add(s);
            }
        }

        void Root(Func<string> f, string name)
        {
            try
            {
                // Trailing separators are trimmed so that only the directory itself becomes the
                // placeholder and the following slash stays. A length above 3 rejects very short
                // roots such as "/" or "C:"; for example, "/tmp/" becomes "/tmp", which has length
                // 4 and is kept.
                var r = f().TrimEnd('/', '\\');
                if (r.Length > 3 && roots.All(x => x.Root != r))
                {
                    roots.Add((r, name));
                }
            }
            catch { }
        }
    }

    /// <summary>値が名前になる鍵。ここでは 2 字から拾う。</summary>
    static readonly HashSet<string> NameKeys =
        new(StringComparer.Ordinal) { "name", "title", "ja", "en", "display", "display_name", "label", "speaker_name", "author", "by" };

    /// <summary>
    /// Each entry's name without its extension becomes a term unless it looks like an app ID. JSON
    /// files are then read recursively. `scanned` is shared across all subfolders, so the 1501st
    /// JSON file ends the whole collection. Files over 2 MiB, and files that fail to parse, are
    /// skipped silently.
    /// </summary>
    private static void CollectTerms(string dataRoot, HashSet<string> terms)
    {
        if (!Directory.Exists(dataRoot))
        {
            return;
        }

        var scanned = 0;

        // スタジオの編集物(ファイル名と JSON の本文)
        foreach (var sub in new[]
        {
            "scenes", "actors", "sets", "makeup_settings", "user_patterns",
            "received", "pres_packs", "props", "faces", "scene_archives",
        })
        {
            var dir = Path.Combine(dataRoot, sub);
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (var f in Directory.EnumerateFileSystemEntries(dir))
            {
                var t = Path.GetFileNameWithoutExtension(f);
                if (t.Length >= 2 && !AppId.IsMatch(t))
                {
                    terms.Add(t);
                }
            }

            foreach (var file in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories))
            {
                if (++scanned > 1500)
                {
                    return;
                }

                try
                {
                    if (new FileInfo(file).Length > 2 * 1024 * 1024)
                    {
                        continue;
                    }

                    using var doc = JsonDocument.Parse(File.ReadAllBytes(file));
                    Walk(doc.RootElement, null, terms);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// An object passes each property's name down as the key. An array passes its parent's key on,
    /// so strings inside a "name" array are still treated as names.
    /// </summary>
    static void Walk(JsonElement e, string? key, HashSet<string> terms)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                {
                    Walk(p.Value, p.Name, terms);
                }

                break;
            case JsonValueKind.Array:
                foreach (var v in e.EnumerateArray())
                {
                    Walk(v, key, terms);
                }

                break;
            case JsonValueKind.String:
            {
                var s = e.GetString();
                // Strings over 300 characters, or made only of ASCII, are not collected.
                if (s is null || s.Length > 300 || !s.Any(c => c > 127))
                {
                    return; // ASCII のみは定型文・ID／URL などの文字列
                }

                var single = key != null && NameKeys.Contains(key);
                // The string is split on `{…}` placeholders and on line breaks. For example,
                // "{0}さんこんにちは" yields "" and "さんこんにちは". A split part may be ASCII-only, such as
                // "Hello" taken from "Hello\n世界", and it is still collected once it reaches the
                // minimum length.
                foreach (var part in Regex.Split(s.Trim(), @"\{[^}]*\}|[\r\n]+"))
                {
                    var p = part.Trim();
                    // 名前の鍵なら 2 字から、それ以外は 4 字から
                    if (p.Length >= (single ? 2 : 4))
                    {
                        terms.Add(p);
                    }
                }

                break;
            }
        }
    }

    /// <summary>アプリ ID 風の名前(小文字・数字・<c>_-.</c> のみ)。名前としては拾わず、パスでも伏せない。</summary>
    static readonly Regex AppId = new(@"^[a-z0-9_\-.]+$", RegexOptions.Compiled);

    /// <summary>
    /// The prefix is kept and the folder name after it is replaced. `(?!&lt;)` skips a name that is
    /// already a placeholder.
    /// </summary>
    static readonly Regex HomeRx =
        new(@"(?<p>/Users/|/home/|[A-Za-z]:\\Users\\)(?<n>(?!<)[^/\\\s""'<>]+)", RegexOptions.Compiled);

    /// <summary>iOS の絶対パス(<c>/var/mobile/Containers/Data/Application/&lt;GUID&gt;/…</c>)。
    /// ユーザー名ではなく**機器の GUID** を含む。</summary>
    static readonly Regex AppleContainerRx = new(
        @"(/private)?/var/mobile/Containers/(Data|Shared)/(Application|AppGroup)/[0-9A-Fa-f\-]{36}",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a root placeholder followed by one or more segments. A segment stops at whitespace,
    /// quotes, brackets, a comma, a colon or a semicolon.
    /// </summary>
    static readonly Regex RootedRx = new(
        @"(?<r><AppData>|<Cache>|<Temp>|<app>)(?<rest>(?:[/\\][^/\\\s""'<>()（）「」『』,:;]+)+)", RegexOptions.Compiled);

    static readonly Regex MailRx = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    /// <summary>スキーム 2〜10 字の URL。ホストより後ろを伏せる。</summary>
    static readonly Regex UrlRx =
        new(@"\b(?<s>[a-z][a-z0-9+.\-]{1,9})://(?<h>[^/\s""'<>?#]+)(?<rest>[^\s""'<>）」]*)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Lowercase only: four or five groups of 4 characters joined by hyphens, such as
    /// "ab12-cd34-ef56-gh78".
    /// </summary>
    static readonly Regex StreamKeyRx =
        new(@"\b[a-z0-9]{4}(?:-[a-z0-9]{4}){3,4}\b", RegexOptions.Compiled);

    /// <summary>名前ではない 24 字以上の英数列(鍵・トークン・GUID 等)。</summary>
    static readonly Regex LongTokenRx = new(
        @"(?<![A-Za-z0-9+_=\-])[A-Za-z0-9+_=\-]{24,}(?![A-Za-z0-9+_=\-])",
        RegexOptions.Compiled);

    static readonly Regex HexOrGuidRx = new(
        @"^(?:[0-9a-fA-F]{24,}|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})$",
        RegexOptions.Compiled);

    /// <summary>台詞の引用 — <c>「」『』“”</c>。中身は長さだけ残す。</summary>
    static readonly Regex JaQuoteRx = new(@"(?<o>[「『“])(?<t>[^「」『』“”\n]{1,400})(?<c>[」』”])", RegexOptions.Compiled);

    /// <summary>
    /// Straight double quotes, 1 to 400 characters, on a single line.
    /// </summary>
    static readonly Regex AsciiQuoteRx = new(@"""(?<t>[^""\n]{1,400})""", RegexOptions.Compiled);

    /// <summary>既に置いた伏せ字。パスの区切りの中にあっても塗り直さない。</summary>
    static readonly HashSet<string> KeepTokens = new(StringComparer.Ordinal) { "<名前>", "<user>", "<名>", "<mail>", "<鍵>" };

    /// <summary>
    /// Counts the matches the same way `Replace` with `OrdinalIgnoreCase` finds them:
    /// case-insensitive and without overlap, so Count("aaaa", "aa") is 2. `t` must be non-empty, or
    /// `i` never advances.
    /// </summary>
    static int Count(string s, string t)
    {
        int n = 0;
        for (int i = s.IndexOf(t, StringComparison.OrdinalIgnoreCase); i >= 0; i = s.IndexOf(t, i + t.Length, StringComparison.OrdinalIgnoreCase))
        {
            n++;
        }

        return n;
    }

    /// <summary>半角の引用は、中身が ASCII のみ(<c>"saved"</c>・<c>"tap to retry"</c>)なら伏せない。</summary>
    string ReplaceUnlessCode(Match m)
    {
        var inner = m.Groups["t"].Value;
        // For example, "tap to retry" in quotes is kept, while "こんにちは" in quotes becomes "<5字>" in
        // quotes.
        if (inner == "<名前>" || inner == "<名>" || inner == "<user>" || inner.All(c => c <= 127))
        {
            return m.Value;
        }

        Counts["quote"]++;
        return $"\"<{inner.Length}字>\"";
    }

    public string Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string, and empty input is returned as it is.
            return text ?? "";
        }

        var s = text;

        // 端末やアプリが作った場所(領域名で)
        foreach (var (root, name) in _roots)
        {
            var cnt = Count(s, root);
            if (cnt != 0)
            {
                s = s.Replace(root, name, StringComparison.OrdinalIgnoreCase);
                Counts["path"] += cnt;
            }
        }

        // The container path with its GUID becomes `<app>`, and `RootedRx` below then masks the
        // segments that follow it.
        s = AppleContainerRx.Replace(s, _ => { Counts["path"]++; return "<app>"; });

        // 収集した本文に出た名前
        foreach (var t in _terms)
        {
            // A term longer than the whole text cannot occur in it.
            if (s.Length < t.Length)
            {
                continue;
            }

            var cnt = Count(s, t);
            if (cnt != 0)
            {
                s = s.Replace(t, "<名前>", StringComparison.OrdinalIgnoreCase);
                Counts["term"] += cnt;
            }
        }

        foreach (var u in _userNames)
        {
            var cnt = Count(s, u);
            if (cnt != 0)
            {
                s = s.Replace(u, "<user>", StringComparison.OrdinalIgnoreCase);
                Counts["user"] += cnt;
            }
        }

        // Runs after the known user names have been replaced, so it also masks other accounts'
        // home folders.
        s = HomeRx.Replace(s, m => { Counts["user"]++; return m.Groups["p"].Value + "<user>"; });

        s = RootedRx.Replace(s, m =>
        {
            var rest = m.Groups["rest"].Value;
            var sb = new StringBuilder(m.Groups["r"].Value);
            // App-ID-like segments and existing placeholders are kept, and every other segment is
            // masked. For example, "<AppData>/scenes/夏の劇" becomes "<AppData>/scenes/<名>" and adds
            // 1 to `path`.
            foreach (Match seg in Regex.Matches(rest, @"[/\\][^/\\]+"))
            {
                var name = seg.Value.Substring(1);
                if (AppId.IsMatch(name) || KeepTokens.Contains(name))
                {
                    sb.Append(seg.Value);
                    continue;
                }
                sb.Append(seg.Value[0]).Append("<名>");
                Counts["path"]++;
            }
            return sb.ToString();
        });

        s = MailRx.Replace(s, _ => { Counts["mail"]++; return "<mail>"; });

        // Mail addresses are replaced before URLs, so an address that forms a URL's user part is
        // already masked.
        s = UrlRx.Replace(s, m =>
        {
            // スキームとホストだけなら残す
            if (m.Groups["rest"].Value.Length <= 1)
            {
                return m.Value;
            }

            Counts["url"]++;
            return $"{m.Groups["s"].Value}://{m.Groups["h"].Value}/…";
        });

        // Stream keys are replaced before long tokens, so a hyphenated key gets `<鍵>` rather than
        // the long-token treatment.
        s = StreamKeyRx.Replace(s, _ => { Counts["token"]++; return "<鍵>"; });
        s = LongTokenRx.Replace(s, ReplaceLongToken);

        // For example, 「おはよう」 becomes 「<4字>」. A quote that holds only a placeholder is left as it
        // is.
        s = JaQuoteRx.Replace(s, m =>
        {
            var t = m.Groups["t"].Value;
            if (t == "<名前>" || t == "<名>" || t == "<user>")
            {
                return m.Value;
            }

            Counts["quote"]++;
            return $"{m.Groups["o"].Value}<{t.Length}字>{m.Groups["c"].Value}";
        });
        // Straight quotes run last, so placeholders from every earlier step are already in place.
        s = AsciiQuoteRx.Replace(s, ReplaceUnlessCode);

        return s;
    }

    /// <summary>長い英数列を鍵として塗る。コード由来の名前（<see cref="LooksLikeCode"/>）は残す。</summary>
    string ReplaceLongToken(Match m)
    {
        if (LooksLikeCode(m.Value))
        {
            return m.Value;
        }

        Counts["token"]++;
        return "<鍵>";
    }

    /// <summary>下線区切りの識別子か、文字種の切り替わりが少ない英数列なら、コード由来の名前とみなす。</summary>
    internal static bool LooksLikeCode(string v)
    {
        // An identifier with two or more underscores, made only of ASCII letters, digits and
        // underscores, counts as code.
        if (v.Count(c => c == '_') >= 2 && v.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            return true;
        }

        var changes = 0;
        for (var i = 1; i < v.Length; i++)
        {
            if (CodeTransitions(v[i]) != CodeTransitions(v[i - 1]))
            {
                changes++;
            }
        }

        // True when character-class changes are fewer than 45% of the length. For example,
        // "abcdef12" has 1 change, fewer than 3.6, so it counts as code; "aB3dE5" has 5 changes,
        // more than 2.7, so it does not.
        return changes < v.Length * 0.45;
    }

    /// <summary>文字種(大文字 0/小文字 1/数字 2/その他 3)。</summary>
    internal static int CodeTransitions(char c) =>
        char.IsAsciiLetterUpper(c) ? 0 : char.IsAsciiLetterLower(c) ? 1 : char.IsAsciiDigit(c) ? 2 : 3;
}
