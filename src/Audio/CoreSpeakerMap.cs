/*
 * Maps a speaker key used in scripts and checks to the VOICEVOX speaker name the engine knows.
 * The keys come from the bundled voice credit table: a key matches a VOICEVOX voice by its romaji
 * or by its own name, ignoring case, spaces and punctuation, so "kuritamaron" and "栗田まろん"
 * both give 栗田まろん.
 */
namespace NorroRia.Audio;

/// <summary>台本の話者のキーから VOICEVOX の話者名を引く（クレジットの表の読みと名前で）。</summary>
public static class CoreSpeakerMap
{
    const string Prefix = "VOICEVOX:";

    static string Fold(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    public static bool TryGet(string key, out string speaker)
    {
        var want = Fold(key);
        var table = VoiceCredits.LoadAsync().GetAwaiter().GetResult();
        var hit = want.Length == 0 ? null : table.Voices.FirstOrDefault(v => v.Credit.StartsWith(Prefix, StringComparison.Ordinal)
            && (Fold(v.Credit[Prefix.Length..]) == want || v.Romaji is { } r && Fold(r) == want));
        speaker = hit?.Credit[Prefix.Length..] ?? "";
        return hit is not null;
    }

    /// <summary>キーの話者名。知らないキーなら理由のある例外。</summary>
    public static string SpeakerId(string key) => TryGet(key, out var speaker)
        ? speaker
        : throw new KeyNotFoundException($"VOICEVOX の話者のキー「{key}」がクレジットの表に無い");
}
