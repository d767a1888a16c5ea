/*
 * Reads a bundled JSON table of voice and music credits once, maps audio files to their credit
 * words by SHA-256 of the file's content, and formats those words for display or copying.
 * LoadAsync caches one task for the whole table, and every other method either awaits it or takes
 * its Table result. ForFileAsync hashes a file, using a per-path cache checked against size and
 * modification time, and looks the hash up in the table. Merge splits and deduplicates the
 * resulting words. DisplayText and ClipboardText then sort each word into voice or music by the
 * table's group field.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

/// <summary>
/// 音声クレジットの表。<c>licenses/voice_credits.json</c> をそのまま読んで、
/// アプリの翻訳表には載せない（音声ソフトをふやすとき表だけ書き足せばいい）。
/// </summary>
public static class VoiceCredits
{
    public sealed record Voice(string Credit, string Group, string Terms, string Uses, string? Romaji = null);
    public sealed record Table(
        IReadOnlyList<Voice> Voices,
        IReadOnlyDictionary<string, string[]> FilesByHash,
        string VoicevoxTerms);

    /// <summary>
    /// Holds the first load task; the load catches its own errors and returns a fallback table, so
    /// a failed read stays cached for the rest of the process.
    /// </summary>
    static Task<Table>? _table;

    public static Task<Table> LoadAsync() => _table ?? (_table = LoadCoreAsync());

    static async Task<Table> LoadCoreAsync()
    {
        try
        {
            await using var s = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(
                "licenses/voice_credits.json");
            var root = await JsonNode.ParseAsync(s);
            // The "uses" text is chosen by display language at load time, falling back to "ja" and
            // then to empty, so a later language switch does not change cached entries.
            var voices = (root?["voices"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>()
                .Select(v => new Voice(Credit: (string?)v["credit"] ?? "",
                                       Group: (string?)v["group"] ?? "",
                                       Terms: (string?)v["terms"]!,
                                       Uses: v["uses"] is JsonObject u
                                           ? (string?)u[Localization.Str.IsEnglish ? "en" : "ja"]
                                             ?? (string?)u["ja"] ?? ""
                                           : "",
                                       Romaji: (string?)v["romaji"] is { Length: > 0 } r ? r : null))
                .ToList();
            // Keys must be lowercase hex to match what ForFileAsync computes, because comparison
            // is ordinal; if a hash appears twice, the later entry wins.
            var files = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var f in (root?["files"]?.AsArray() ?? new JsonArray()).OfType<JsonObject>())
            {
                var sha = (string?)f["sha256"];
                // Entries without a hash are skipped, and empty or null credit names are dropped
                // from each list.
                if (sha is { Length: > 0 })
                    files[sha] = (f["credits"]?.AsArray() ?? new JsonArray())
                        .Select(c => (string?)c ?? "").Where(c => c.Length > 0).ToArray();
            }
            return new Table(voices, files,
                (string?)root?["voicevox_terms"] ?? "https://voicevox.hiroshiba.jp/term/");
        }
        catch (Exception e)
        {
            System.Console.WriteLine($"[VoiceCredits] 表が読めない：{e.Message}");
            return new Table([], new Dictionary<string, string[]>(), "https://voicevox.hiroshiba.jp/term/");
        }
    }

    /// <summary>
    /// <see cref="HashCache"/> は path→(size, 最終更新日時, sha256)。
    /// サイズか日時がちがえばハッシュを取り直す。
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Size, DateTime Mtime, string Sha)>
        HashCache = new(StringComparer.Ordinal);

    /// <summary>
    /// ファイルの中身のハッシュから表を引いたクレジット。
    /// 表に登録されていないファイルは誰も名乗らない。
    /// </summary>
    public static async Task<string[]> ForFileAsync(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            var table = await LoadAsync();
            if (table.FilesByHash.Count == 0) return [];
            var fi = new FileInfo(path);
            string sha;
            // A cached hash is reused only when both length and UTC write time still match, so a
            // changed file is rehashed.
            if (HashCache.TryGetValue(path, out var memo)
                && memo.Size == fi.Length && memo.Mtime == fi.LastWriteTimeUtc)
                sha = memo.Sha;
            else
            {
                // Hashing runs off the calling thread because the whole file is streamed through
                // SHA-256.
                sha = await Task.Run(() =>
                {
                    using var fs = File.OpenRead(path);
                    return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
                });
                HashCache[path] = (fi.Length, fi.LastWriteTimeUtc, sha);
            }
            // A file whose hash is not in the table gets an empty list, as does any read or hash
            // error caught below.
            return table.FilesByHash.TryGetValue(sha, out var c) ? c : [];
        }
        catch (Exception e)
        {
            System.Console.WriteLine($"[VoiceCredits] {path} を読めない：{e.Message}");
            return [];
        }
    }

    /// <summary>
    /// 語が「・」で分けた複合ならほどいて前後の空白を落とし、重複をのける（元から並んでいる語は並び替えない）。
    /// </summary>
    public static List<string> Merge(IEnumerable<string> credits)
    {
        var outs = new List<string>();
        // For example, ["A・B", " B ", "C"] gives [A, B, C]: parts are trimmed, and each is kept
        // only the first time it appears.
        foreach (var c in credits)
            foreach (var part in (c ?? "").Split('・', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!outs.Contains(part, StringComparer.Ordinal)) outs.Add(part);
        return outs;
    }

    /// <summary>
    /// クレジット語の表示名。表示言語が英語（<see cref="Localization.Str.IsEnglish"/>）で
    /// 音声ライブラリの名称（romaji）が決まっている語はそれを添え、ほかは語をそのまま出す。
    /// </summary>
    public static string DisplayName(Table table, string credit)
    {
        // Romaji is looked up only in English mode, using the first voice whose credit matches
        // exactly; otherwise the word is returned unchanged.
        var romaji = Localization.Str.IsEnglish
            ? table.Voices.FirstOrDefault(v => v.Credit == credit)?.Romaji : null;
        return romaji is null ? credit : Localization.Str.Voice_CreditRomaji(credit, romaji);
    }

    /// <summary>クレジット語のリストをまるごとつなぐ。</summary>
    public static string Join(IEnumerable<string> credits) =>
        string.Join(Localization.Str.Credit_Sep, credits);

    /// <summary>
    /// A word counts as music only if some table entry has that exact credit and the group "music";
    /// unknown words are treated as voices.
    /// </summary>
    public static bool IsMusic(Table table, string credit) =>
        table.Voices.Any(v => v.Group == "music" && v.Credit == credit);

    /// <summary>音楽でないクレジット語を一つでも含むか。</summary>
    public static bool NeedsRules(Table table, IEnumerable<string> credits) =>
        credits.Any(c => !IsMusic(table, c));

    /// <summary>
    /// クレジットの表示文（プレビュー・着替えの表）。
    /// 音声（合成ソフトと権利元）と音楽の名出しを分けて各 1 行。
    /// </summary>
    public static string DisplayText(Table table, IReadOnlyCollection<string> credits)
    {
        // Both lists keep input order. If there are no credits, no lines are added and the result
        // is an empty string. With one voice and one music word, the voice line comes first, then
        // the music line.
        var voices = credits.Where(c => !IsMusic(table, c)).ToList();
        var music = credits.Where(c => IsMusic(table, c)).ToList();
        var lines = new List<string>();
        if (voices.Count > 0) lines.Add(
            Localization.Str.Voice_SceneCredit(
                Join(voices.Select(c => DisplayName(table, c)))));
        // Music words are joined as given, without the romaji decoration that voice names get.
        if (music.Count > 0) lines.Add(Localization.Str.Voice_SceneMusic(Join(music)));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// スタジオの「クレジットをコピー」の文面。
    /// 音声の語はそのまま・音楽は名乗りの書式で、語ごとに 1 行。
    /// </summary>
    public static string ClipboardText(Table table, IEnumerable<string> credits) =>
        string.Join("\n", credits.Select(c => IsMusic(table, c)
            ? Localization.Str.Voice_MusicCopy(c) : c));
}
