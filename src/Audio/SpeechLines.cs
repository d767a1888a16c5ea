/*
 * Drives a native speech bridge through string calls to check and install on-device recognition
 * assets, transcribe WAV files into timed tokens, and romanise lyric lines, and runs the whole
 * lyric-timing pipeline on top of that. Every string the bridge returns passes through Take, which
 * frees it after reading. RunApple reads the song and the lyrics and recognises the full track. It
 * aligns each line's romanised text to the tokens, re-recognises low-scoring runs on cut clips,
 * isolates the voice, builds an envelope from it, and snaps the lines to voice blocks. Stage times
 * and intermediate data are recorded in an Outcome, which is returned early and marked Stopped if
 * recognition fails.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace NorroRia.Audio;

/// <summary>歌詞を認識の手掛かりにして区切りを立て直す。Swift の部品を C の名で呼ぶ。</summary>
public static partial class SpeechLines
{
    /// <summary>
    /// Loaded once, on the first native call, from the Resources folder one level above the
    /// application's base directory.
    /// </summary>
    private static readonly Lazy<nint> Handle = new(() =>
        NativeLibrary.Load(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources",
                                                         "libatoi_speech_bridge.dylib"))));

    private static nint atoi_speech_probe(string locale) => CallText("atoi_speech_probe", locale);
    private static nint atoi_speech_latin(string text) => CallText("atoi_speech_latin", text);
    private static nint atoi_speech_transcribe(string path, string locale) => CallText2("atoi_speech_transcribe", path, locale);
    private static nint atoi_speech_install(string locale) => CallText("atoi_speech_install", locale);

    /// <summary>
    /// The caller owns each returned pointer: it is read as UTF-8 and then released in finally,
    /// even if reading throws; a null pointer counts as a bridge failure.
    /// </summary>
    private static string Take(nint p)
    {
        if (p == IntPtr.Zero) throw new InvalidOperationException("部品が何も返さなかった");
        try { return Marshal.PtrToStringUTF8(p) ?? ""; }
        finally { atoi_speech_free(p); }
    }

    public static string ProbeJson(LyricLanguage lang) => Take(atoi_speech_probe(lang.AppleLocale));

    /// <summary>言語の資産は<b>英語の時だけ落とす</b>。</summary>
    private static bool MayDownload(LyricLanguage lang) => lang.AppleLocale == LyricLanguage.English.AppleLocale;

    /// <summary>言語の資産を足す。落とすのは英語の時だけ。
    /// 応じて更新された調べ結果を返す。</summary>
    public static string EnsureComponent(LyricLanguage lang, Action<string>? log)
    {
        var probe = ProbeJson(lang);
        log?.Invoke($"[Speech] 部品 {lang.AppleLocale}：{probe}");
        // Only a missing component for English goes on; usable locales, an OS below 26 and other
        // languages return the first probe unchanged.
        if (Unavailable(probe) is not "no_component" || !MayDownload(lang)) return probe;

        using var doc = JsonDocument.Parse(probe);
        var root = doc.RootElement;
        // Unavailable also reports no_component when isAvailable is false, so a download happens
        // only when recognition is available but the exact locale assets are not installed.
        if (!root.TryGetProperty("isAvailable", out var av) || !av.GetBoolean()) return probe;
        if (root.GetProperty("supported").GetArrayLength() == 0)
        {
            log?.Invoke($"[Speech] {lang.AppleLocale} はこの OS の認識に無い。落とさない");
            return probe;
        }

        log?.Invoke($"[Speech] {lang.AppleLocale} の言語の資産を落とす：始め");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The blocking install runs on the thread pool so this thread can poll progress every two
        // seconds.
        var task = Task.Run(() => Take(atoi_speech_install(lang.AppleLocale)));
        double last = -2;
        var quiet = 0;
        while (!task.Wait(2000))
        {
            var p = atoi_speech_install_progress();
            // Progress is logged only after a change of at least half a percent, or after 15 quiet
            // polls (about 30 seconds); last starts at −2 so the first poll always logs, and a
            // negative value means no progress yet.
            if (Math.Abs(p - last) < 0.005 && ++quiet < 15) continue; // ちょっと待ってみる；まだ動く
            quiet = 0; last = p;
            log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Speech] {lang.AppleLocale} を落としている：{(p < 0 ? "進み具合はまだ無い" : $"{p * 100:0.0}%")}・{sw.Elapsed.TotalSeconds:0} 秒"));
        }
        var json = task.Result;
        using var idoc = JsonDocument.Parse(json);
        // An error field marks a failed install, but the method still re-probes and returns the
        // new state instead of throwing.
        var stuck = idoc.RootElement.TryGetProperty("error", out _);
        log?.Invoke($"[Speech] {lang.AppleLocale} の言語の資産を落とす：{(stuck ? "NG" : "終わり")}・{sw.Elapsed.TotalSeconds:0.0} 秒・{json}");

        probe = ProbeJson(lang);
        log?.Invoke($"[Speech] 部品 {lang.AppleLocale}（落とした後）：{probe}");
        return probe;
    }

    /// <summary>この OS や部品ではできないこと。</summary>
    public static string? Unavailable(string probeJson)
    {
        // Below OS 26 the probe is not parsed; otherwise isAvailable and installed_exact must be
        // present or GetProperty throws. Null means recognition can run.
        if (!OperatingSystem.IsIOSVersionAtLeast(26) && !OperatingSystem.IsMacCatalystVersionAtLeast(26))
            return "os_version";
        using var doc = JsonDocument.Parse(probeJson);
        var root = doc.RootElement;
        if (!root.TryGetProperty("api", out var api) || !api.GetBoolean()) return "os_version";
        // 部品があっても、要る艺が抜けていれば、それは無いのと同じ。隙間が無い印しか信じない。
        if (!root.GetProperty("isAvailable").GetBoolean()) return "no_component";
        if (!root.GetProperty("installed_exact").GetBoolean()) return "no_component";
        return null;
    }

    public static string LatinOfLine(string text) => Take(atoi_speech_latin(text));

    public static string TranscribeJson(string wavPath, LyricLanguage lang) =>
        Take(atoi_speech_transcribe(wavPath, lang.AppleLocale));

    public static List<LyricLines.Token> TokensOf(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // A bridge-reported error becomes SpeechFailedException, which RunApple turns into a
        // stopped Outcome.
        if (doc.RootElement.TryGetProperty("error", out var e)) throw new SpeechFailedException(e.GetString() ?? "");
        return doc.RootElement.GetProperty("tokens").EnumerateArray()
            .Select(t => new LyricLines.Token(t.GetProperty("latin").GetString()!,
                                              t.GetProperty("start").GetDouble(),
                                              t.GetProperty("end").GetDouble()))
            .ToList();
    }

    /// <summary>歌詞の札から言語を決める。</summary>
    public static LyricLanguage LanguageOf(string lyricsPath) =>
        LanguageOf(LyricLines.ParseLyrics(File.ReadAllText(lyricsPath)));
    public static LyricLanguage LanguageOf(IEnumerable<LyricLines.LyricLine> lyrics) =>
        LyricLanguage.FromLines(lyrics.Select(l => l.Text));

    // --- apple 区切り（読み／認識／当てる／切り出しの認識／分ける／寄せる） ---

    private static T Step<T>(Outcome o, string name, Func<T> f)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var r = f();
        o.Timings.Add((name, sw.Elapsed.TotalMilliseconds));
        return r;
    }

    /// <summary>apple の区切りを器の中で建て直す。
    /// <paramref name="stage"/> はいま何をしているかを呼ぶ。</summary>
    public static Outcome RunApple(string wavPath, string lyricsPath, string workDir,
                                   Action<string>? stage = null)
    {
        var o = new Outcome();
        stage?.Invoke("読む");
        var wav = Step(o, "読む", () => File.ReadAllBytes(wavPath));
        o.Lyrics = LyricLines.ParseLyrics(File.ReadAllText(lyricsPath));
        o.Language = LanguageOf(o.Lyrics);
        o.Detail["lang"] = o.Language.Code;
        o.Detail["asr_locale"] = o.Language.AppleLocale;
        var (_, dataBytes, channelCount, sr, _) = LyricLines.WavInfo(wav);
        // Assumes 16-bit samples: 1,764,000 data bytes in stereo give 441,000 frames, which bound
        // the cut positions.
        var totalFrames = dataBytes / (2 * channelCount);

        stage?.Invoke("認識");
        var asr = Step(o, "認識", () => TranscribeJson(wavPath, o.Language));
        o.AsrJson = asr;
        List<LyricLines.Token> tokens;
        try { tokens = TokensOf(asr); }
        catch (SpeechFailedException e)
        {
            o.Stopped = "recognition_failed";
            o.StoppedDetail = e.Message;
            return o;
        }
        // An empty token list stops the run like a recognition error, before any line is
        // romanised.
        if (tokens.Count == 0)
        {
            o.Stopped = "recognition_failed";
            o.StoppedDetail = "認識が文字を返さなかった";
            return o;
        }

        stage?.Invoke("読み");
        // One bridge call per lyric line, kept in lyric order.
        var read = Step(o, "読み", () => o.Lyrics.Select(l => LatinOfLine(l.Text)).ToList());

        stage?.Invoke("当てる");
        var aligned = Step(o, "当てる", () => LyricLines.AlignLines(read, tokens));
        o.Aligned = aligned;

        stage?.Invoke("切り出しの認識");
        var cutRatio = new Dictionary<int, double>();
        var cuts = new List<Dictionary<string, object?>>();
        var swCut = System.Diagnostics.Stopwatch.StartNew();
        Directory.CreateDirectory(workDir);
        // Each low run p..q is cut from the original WAV, written to a temporary file and
        // recognised alone; its per-line ratios are merged into cutRatio, and a later run
        // overwrites any line index an earlier run set.
        foreach (var (p, q) in LyricLines.LowRuns(aligned.Lines))
        {
            var (ap, aq) = LyricLines.CutFrames(aligned.Lines, p, q, totalFrames, sr);
            var cutPath = Path.Combine(workDir, $"cut_{p}_{q}.wav");
            File.WriteAllBytes(cutPath, LyricLines.CutWav(wav, ap, aq));
            try
            {
                var json = TranscribeJson(cutPath, o.Language);
                var cutTokens = TokensOf(json);
                var ratios = LyricLines.CutRatios(read, p, q, cutTokens);
                foreach (var kv in ratios) cutRatio[kv.Key] = kv.Value;
                cuts.Add(new()
                {
                    ["p"] = p, ["q"] = q,
                    ["seconds_of_audio"] = Math.Round((aq - ap) / (double)sr, 2),
                    ["ratios"] = ratios.ToDictionary(kv => kv.Key.ToString(), kv => (object?)kv.Value),
                    ["asr"] = json,
                });
            }
            catch (SpeechFailedException e)
            {
                o.Stopped = "recognition_failed";
                o.StoppedDetail = $"切り出し {p}〜{q}：{e.Message}";
                return o;
            }
            finally { File.Delete(cutPath); }
        }
        o.Timings.Add(("切り出しの認識", swCut.Elapsed.TotalMilliseconds));
        o.Detail["cuts"] = cuts;

        stage?.Invoke("分ける");
        var (l, ch, _) = Step(o, "読む（左右）", () => LyricLines.ReadStereo16(wav));
        // Separation gets a single channel, the result of Resample16k.Mid, together with the
        // file's sample rate.
        var mid = Resample16k.Mid(l, ch);
        var sep = Step(o, "分ける", () =>
            SoundIsolationVoice.Separate(new[] { mid }, sr, SoundIsolationVoice.Kind.HighQualityVoice));
        o.Detail["separate"] = new Dictionary<string, object?>
        {
            ["latency_s"] = sep.LatencySeconds, ["wet"] = sep.WetRead,
            ["sound"] = sep.SoundRead, ["not_ready"] = sep.NotReadyCalls,
        };

        stage?.Invoke("包絡");
        var env = Step(o, "包絡", () =>
        {
            // The isolated voice is kept as 16-bit WAV bytes in VoiceWav, and the envelope is read
            // back from those bytes; the clip count is discarded.
            o.VoiceWav = SoundIsolationVoice.Wav16Bytes(sep.Channels, sr, out _);
            return Motion.AudioEnvelope.FromWav(new MemoryStream(o.VoiceWav));
        });
        o.Envelope = env;

        stage?.Invoke("寄せる");
        o.Lines = Step(o, "寄せる", () =>
        {
            // Blocks come from the envelope levels turned into TSV text; their count is stored,
            // and SnapAppleB3C1 fills Distributed through its out argument.
            var blocks = LyricLines.VoiceBlocks(LyricLines.LevelsAsTsv(env.Level));
            o.Blocks = blocks.Length;
            return LyricLines.SnapAppleB3C1(aligned, cutRatio, blocks, out o.Distributed);
        });
        return o;
    }

    /// <summary>区切りを立て直した結果と、その途中の記録。</summary>
    public sealed class Outcome
    {
        public List<LyricLines.LyricLine> Lyrics = [];
        public LyricLines.Snapped[] Lines = [];
        public LyricLines.Aligned? Aligned;
        public int Distributed;
        public int Blocks;
        /// <summary>
        /// Stage names in the order they finished, with elapsed milliseconds; all cut recognitions
        /// share one total entry.
        /// </summary>
        public List<(string Stage, double Ms)> Timings = [];
        public Motion.AudioEnvelope? Envelope;
        public byte[]? VoiceWav;
        public string AsrJson = "";
        public Dictionary<string, object?> Detail = new();
        /// <summary>
        /// Stopped stays null when every stage ran; when set, only fields filled before the failure
        /// hold data.
        /// </summary>
        public string? Stopped, StoppedDetail;
        /// <summary>
        /// RunApple replaces this with the language found from the lyrics before recognition
        /// starts.
        /// </summary>
        public LyricLanguage Language = LyricLanguage.Japanese;
    }
}

/// <summary>認識の部品が誤りを返したことを知らせる。</summary>
public sealed class SpeechFailedException(string m) : Exception(m);
