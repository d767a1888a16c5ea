/*
 * Works out whether a song's lyric lines are Japanese or English from the characters they contain.
 * For each of the two known languages it records the spelling every consumer expects, and whether
 * sung characters are counted.
 */
namespace NorroRia.Audio;

/// <summary>The language of a set of lyric lines. Each consumer spells it its own way: a language
/// code, Apple's and Android's recognizer locales, Whisper's code and the scene file's tag.</summary>
public sealed record LyricLanguage(
    string Code,
    string AppleLocale,
    string AndroidLocale,
    string WhisperCode,
    string SceneLang,
    bool CountSungChars)
{
    /// <summary>
    /// CountSungChars is true only for Japanese; every other field repeats one code in each
    /// consumer's spelling.
    /// </summary>
    public static readonly LyricLanguage Japanese = new("ja", "ja-JP", "ja-JP", "ja", "ja", true);
    public static readonly LyricLanguage English = new("en", "en-US", "en-US", "en", "en", false);

    /// <summary>
    /// Known lists Japanese before English.
    /// </summary>
    public static IReadOnlyList<LyricLanguage> Known { get; } = new[] { Japanese, English };

    /// <summary>A kana or kanji anywhere in the lines says Japanese; otherwise the lines are
    /// English.</summary>
    public static LyricLanguage FromLines(IEnumerable<string> lineTexts)
    {
        foreach (var text in lineTexts)
        {
            // One matching char in any line settles it, so an empty sequence or purely Latin lines
            // fall through to English.
            foreach (var ch in text)
            {
                if (IsKanaOrKanji(ch))
                    return Japanese;
            }
        }
        return English;
    }

    /// <summary>
    /// Tests single UTF-16 code units, so ideographs stored as surrogate pairs never match; 々 and 〆
    /// are listed singly because they lie outside the ranges.
    /// </summary>
    public static bool IsKanaOrKanji(char ch) =>
        ch is >= '\u3040' and <= '\u30ff'     // hiragana, katakana
            or >= '\u31f0' and <= '\u31ff'    // katakana phonetic extensions
            or >= '\uff66' and <= '\uff9f'    // half-width katakana
            or >= '\u3400' and <= '\u4dbf'    // CJK ideographs, extension A
            or >= '\u4e00' and <= '\u9fff'    // CJK unified ideographs
            or >= '\uf900' and <= '\ufaff'    // CJK compatibility ideographs
            or '\u3005' or '\u3006';           // 々 〆
}
