/*
 * Turns a bundled per-assistant template and six form fields into the finished request text, then
 * checks it. LoadTemplateAsync reads and caches the template. Build uses Split to keep only the
 * text after the marker, dropping the notes that Usage returns, and places the block from Block
 * between the intro and the scene section. Block normalises each field through OneLine, Number or
 * List and falls back to the defaults. Holes re-reads the result line by line and returns problem
 * messages, an empty list when none are found.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace NorroRia.Presentation;

/// <summary>
/// 説明動画のプレゼンを AI に書かせる依頼文を、同梱の雛形と入力値から組み立てる。
/// </summary>
public static class PresPrompt
{
    public const string Claude = "claude";
    public const string ChatGpt = "chatgpt";
    public const string Marker = "=== ここから ===";
    public const string SceneHead = "【場面】";
    public const int DefaultSeconds = 60;
    public const int DefaultSlides = 5;
    public const string DefaultTopic = "おまかせします。説明の動画に向く、身近な題材を 1 つ選んでください";
    public const string DefaultAudience = "一般の人。専門の言葉は知らない";
    public const string None = "なし";

    public static readonly string[] Ais = new[] { "claude", "chatgpt" };

    /// <summary>
    /// Shared by all callers, so every access locks on the dictionary itself; keys are the
    /// assistant names passed to LoadTemplateAsync.
    /// </summary>
    static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Matches a leftover {name} slot or a doubled brace, each reported by Holes as unreplaced.
    /// </summary>
    static readonly Regex Placeholder = new("\\{[A-Za-z0-9_]+\\}|\\{\\{|\\}\\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Heads of the six lines Block writes, in the same order; Holes expects each exactly once.
    /// </summary>
    static readonly string[] Heads = new[] { "【題材】", "【聞き手】", "【長さ】", "【枚数】", "【使う画像】", "【使う動画】" };

    /// <summary>入力欄の値。どれも文字列のまま持つ。</summary>
    public sealed record Input(string Topic, string Audience, string Seconds, string Slides, string Images, string Videos)
    {
        public static readonly Input Empty = new("", "", "", "", "", "");
    }

    /// <summary>雛形のうち、入力の塊の前と後ろ。</summary>
    public sealed record Parts(string Intro, string Tail);

    /// <summary>AI ごとの雛形を同梱ファイルから読む。一度読んだものは覚えておく。</summary>
    public static async Task<string> LoadTemplateAsync(string ai)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(ai, out string? cached))
                return cached;
        }
        // The file is read outside the lock, so two first calls for the same assistant may both
        // open it; the later store overwrites the earlier one with the same file's text.
        await using Stream stream = await FileSystem.OpenAppPackageFileAsync("pres_prompt/" + ai + ".txt");
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        string text = await reader.ReadToEndAsync();
        lock (Cache)
        {
            Cache[ai] = text;
        }
        return text;
    }

    /// <summary>印の後ろを【題材】の前と【場面】の行から先に分ける。</summary>
    public static Parts Split(string template)
    {
        int marker = template.IndexOf(Marker, StringComparison.Ordinal);
        if (marker < 0)
            throw new FormatException("雛形に「=== ここから ===」が無い");
        string body = template.Substring(marker + Marker.Length);
        int topic = body.IndexOf("【題材】", StringComparison.Ordinal);
        // The leading newline makes the scene head count only at the start of a line; the +1 below
        // drops that newline so Tail begins with the head itself.
        int scene = body.IndexOf("\n【場面】", StringComparison.Ordinal);
        // Everything from the topic head up to the scene line is replaced by the generated block,
        // so the scene must come after the topic.
        if (topic < 0 || scene < 0 || scene < topic)
            throw new FormatException("雛形に【題材】か【場面】が無い");
        return new Parts(body.Substring(0, topic).Trim('\n', '\r', ' '), body.Substring(scene + 1));
    }

    /// <summary>印より前の、使い方の説明。</summary>
    public static string Usage(string template)
    {
        int marker = template.IndexOf(Marker, StringComparison.Ordinal);
        // Without the marker there are no usage notes, so an empty string is returned instead of
        // the exception Split throws.
        if (marker >= 0)
            return template.Substring(0, marker).Trim('\n', '\r', ' ');
        return "";
    }

    public static string Build(string template, Input input)
    {
        Parts parts = Split(template);
        // Intro is trimmed and Block ends without a newline, so each join leaves exactly one blank
        // line, which keeps Holes from seeing three newlines in a row.
        return parts.Intro + "\n\n" + Block(input) + "\n\n" + parts.Tail;
    }

    /// <summary>入力の塊。空の欄は既定の値で埋める。</summary>
    public static string Block(Input input)
    {
        var sb = new StringBuilder();
        string topic = OneLine(input.Topic);
        sb.Append("【題材】").Append(topic.Length > 0 ? topic : DefaultTopic).Append('\n');
        string audience = OneLine(input.Audience);
        sb.Append("【聞き手】").Append(audience.Length > 0 ? audience : DefaultAudience).Append('\n');
        // A blank or unreadable value falls back to DefaultSeconds, so "abc" gives 60.
        sb.Append("【長さ】約 ").Append(Number(input.Seconds) ?? DefaultSeconds).Append(" 秒\n");
        sb.Append("【枚数】").Append(Number(input.Slides) ?? DefaultSlides).Append(" 枚\n");
        sb.Append("【使う画像】").Append(List(input.Images)).Append('\n');
        sb.Append("【使う動画】").Append(List(input.Videos));
        return sb.ToString();
    }

    /// <summary>複数行を空白でつないだ 1 行にする。</summary>
    public static string OneLine(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        // Blank inner lines are dropped, so lines " a ", "" and " b" become "a b".
        return string.Join(" ", Lines(s).Select(x => x.Trim()).Where(x => x.Length > 0));
    }

    public static string[] Lines(string s)
        => s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>1〜9999 の数。全角の数字も読む。読めなければ null。</summary>
    public static int? Number(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        string trimmed = s.Trim();
        string halfWidth = new string(trimmed.Select(ToHalfWidthDigit).ToArray());
        // NumberStyles.None rejects signs, spaces, separators and decimals; full-width １２０ becomes
        // "120" and parses to 120, while 0 or 10000 give null.
        if (!int.TryParse(halfWidth, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value <= 0 || value > 9999)
            return null;
        return value;
    }

    static char ToHalfWidthDigit(char c)
        => c >= '０' && c <= '９' ? (char)('0' + (c - '０')) : c;

    /// <summary>1 件ならそのまま、2 件以上なら「- 」付きの行を並べる。</summary>
    public static string List(string s)
    {
        List<string> items = Items(s);
        if (items.Count == 0)
            return None;
        if (items.Count == 1)
            return items[0];
        // The leading newline leaves the head line empty and puts the first item on the next line,
        // which Holes accepts because a "- " line follows.
        return "\n" + string.Join("\n", items.Select(x => "- " + x));
    }

    /// <summary>行ごとの項目。頭の「-」「・」は外す。</summary>
    public static List<string> Items(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return new List<string>();
        return Lines(s)
            .Select(x => x.Trim())
            .Select(x => x.StartsWith('-') || x.StartsWith('・') ? x.Substring(1).Trim() : x)
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>出来上がった依頼文の抜けや残りを並べる。空なら問題なし。</summary>
    public static List<string> Holes(string prompt)
    {
        var problems = new List<string>();
        string[] lines = prompt.Split('\n');
        foreach (string head in Heads)
        {
            // Zero means a head is missing; two or more mean a repeated section.
            int count = lines.Count(l => l.StartsWith(head, StringComparison.Ordinal));
            if (count != 1)
                problems.Add($"{head} の行が {count} 本");
        }
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            string? head = Heads.FirstOrDefault(h => line.StartsWith(h, StringComparison.Ordinal));
            if (head != null && line.Substring(head.Length).Trim().Length == 0)
            {
                bool isList = head == "【使う画像】" || head == "【使う動画】";
                bool listFollows = isList && i + 1 < lines.Length && lines[i + 1].StartsWith("- ", StringComparison.Ordinal);
                if (!listFollows)
                    problems.Add(head + " の値が空");
            }
            if (line.StartsWith("- ", StringComparison.Ordinal) && line.Substring(2).Trim().Length == 0)
                problems.Add($"{i + 1} 行目の「- 」の後ろが空");
            // Trailing spaces are trimmed first, and both the full-width and the ASCII colon
            // count.
            if (line.TrimEnd().EndsWith('：') || line.TrimEnd().EndsWith(':'))
                problems.Add($"{i + 1} 行目が「：」で終わる：{line}");
        }
        if (prompt.Contains("（例）", StringComparison.Ordinal))
            problems.Add("「（例）」が残っている");
        foreach (Match match in Placeholder.Matches(prompt))
            problems.Add("未置換の印「" + match.Value + "」");
        // Two blank lines in a row are taken as the trace of a removed line.
        if (prompt.Contains("\n\n\n", StringComparison.Ordinal))
            problems.Add("空行が 2 つ続く（行を省いた跡）");
        return problems;
    }
}
