/*
 * Reads a scene's JSON and, for every audio entry flagged with `speech: true`, synthesizes each
 * script line through `VoicevoxCore`. Each line is turned into 48 kHz mono samples plus lip-sync
 * keys built from the engine's phoneme timings. SynthScene checks every selected script before it
 * synthesizes anything, and synthesizes every line before it writes anything. Write then lays the
 * lines end to end with pauses, mixes them, and merges their keys. It writes a WAV, a viseme JSON
 * and a description JSON whose shared file stem carries a hash of the voice settings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Utilities;

namespace NorroRia.Audio;

/// <summary>台本のある録音を、アプリの中で VOICEVOX で合成して、喋り音声と口の形のキーを作る。素材 JSON の speech を持つ録音に 1 つずつ当てる。</summary>
public static class VoicevoxSpeech
{
    /// <summary>
    /// Output rate. It is exactly twice CoreRate, so Upsample2x's doubling lands the engine audio
    /// on this rate.
    /// </summary>
    const int Rate = 48000;
    const int CoreRate = 24000; // 声の CORE が出すサンプリング周波数
    const double Fps = 93.75;   // VOICEVOX の音素のフレーム
    const double UpspeakS = 0.15;      // 疑問文の末尾
    const double DefaultPauseS = 0.25; // 文と文の間
    const double HeadS = 0.2;          // 録音の頭の無音
    const double TailS = 0.3;          // 録音の尻の無音
    /// <summary>
    /// CloseS and RoundS are how far ahead of a vowel the lips start to close or round. GapS is the
    /// smallest silence between syllables that earns its own "sil" key.
    /// </summary>
    const double CloseS = 0.06;
    const double RoundS = 0.05;
    const double GapS = 0.02;
    static readonly JsonDocumentOptions ReadOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>
    /// Compact is used only to serialize the voice settings for hashing. Indented formats the
    /// description file with a one-space indent.
    /// </summary>
    static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true, IndentSize = 1 };

    /// <summary>歌唱の席を、歌わない人に渡さない。ここにある声は、代わりの声で合成する。</summary>
    public static readonly IReadOnlyDictionary<string, string> Withheld = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["琴詠ニア"] = "栗田まろん" // https://zunko.jp/guide_userratio.html
    };

    /// <summary>アプリが当てる声にした定義——歌声の席に当たる声は、人とひも付けず当てる。代えた声だけ JSON を写す。</summary>
    public static JsonObject Usable(JsonObject voice)
    {
        // Only a voicevox voice whose speaker appears in Withheld is changed. Every other voice,
        // including one with a different or missing engine, comes back as the same instance.
        var speaker = Str(voice["engine"]) == "voicevox" ? Str(voice["speaker"]) : null;
        // Returning the very same object lets callers use reference equality to tell whether a
        // substitution happened.
        if (speaker is null || !Withheld.TryGetValue(speaker, out var safe)) return voice;
        var copy = (JsonObject)voice.DeepClone();
        copy["speaker"] = safe;
        copy["style"] = "ノーマル";
        return copy;
    }

    /// <summary>
    /// Result for one recording: the description file's path, the WAV file name relative to the
    /// output folder, the mixed length in seconds and the number of script lines.
    /// </summary>
    public sealed record Written(string AudioId, string MetaPath, string Wav, double DurationSeconds, int Lines);

    sealed record ScriptLine(string Id, string Text, JsonNode? Pause, JsonObject Voice);

    /// <summary>
    /// Start and End are the first consonant onset and last syllable end within Samples. Write uses
    /// them to align lines and ignores the engine's leading and trailing silence.
    /// </summary>
    sealed record LineAudio(double[] Samples, double Start, double End, List<Key> Keys, string Credit, string Version);

    /// <summary>
    /// One lip-shape key: time in seconds, viseme name, and weight.
    /// </summary>
    readonly record struct Key(double T, string V, double W);

    // --- 既定の合成器で文を 1 つずつ合成する（VoicevoxCore.EnsureDefaultData の後）。

    /// <summary>合成する 1 件：文と、声のスタイルの番号。</summary>
    public sealed record Job(string Kana, uint Style);

    /// <summary>合成した 1 件：もとの依頼と、CORE が出した WAV。</summary>
    public sealed record Piece(Job Job, byte[] Payload);

    /// <summary>台本の 1 行を読んだもの：読む文と、話者（CoreSpeakerMap の引いた名前）。</summary>
    public sealed record Spoken(string Kana, string SpeakerId);

    /// <summary>既定の合成器が用意できているか（VoicevoxCore.EnsureDefaultData の後で true）。</summary>
    public static bool IsPrepared => VoicevoxCore.Default is not null;

    /// <summary>「話者のキー: 文」の 1 行を読む。キーが知られていないか文が空なら null。</summary>
    public static Spoken? TryOf(string line)
    {
        var at = line.IndexOf(':');
        if (at <= 0) return null;
        var key = line[..at].Trim();
        var text = line[(at + 1)..].Trim();
        if (text.Length == 0 || !CoreSpeakerMap.TryGet(key, out var speaker)) return null;
        return new Spoken(text, speaker);
    }

    /// <summary>依頼を順に合成して、WAV を返す。用意が済んでいなければ理由のある例外。</summary>
    public static IReadOnlyList<Piece> Synthesize(IReadOnlyList<Job> jobs)
    {
        var core = VoicevoxCore.Default
            ?? throw new InvalidOperationException("VOICEVOX CORE の用意が済んでいない（先に VoicevoxCore.EnsureDefaultData）");
        var pieces = new List<Piece>(jobs.Count);
        foreach (var job in jobs)
            pieces.Add(new Piece(job, core.Synthesize(core.CreateAudioQuery(job.Kana, job.Style), job.Style)));
        return pieces;
    }

    /// <summary>場面の JSON を読んで、台本のある録音を合成する。</summary>
    /// <param name="onlyAudio">録音の id を絞ったとき、印が付いていても触らない。</param>
    public static IReadOnlyList<Written> SynthScene(VoicevoxCore core, string sceneJson, string outDir, Action<string>? log = null, IReadOnlySet<string>? onlyAudio = null, Action<int, int>? progress = null, Func<bool>? shouldStop = null)
    {
        // Polled before each line and once before writing, so a stop request never leaves files
        // from this call half made.
        void Cancel() { if (shouldStop?.Invoke() == true) throw new OperationCanceledException(); }
        var scene = (JsonNode.Parse(sceneJson, null, ReadOptions) as JsonObject) ?? throw new InvalidOperationException("場面の JSON がオブジェクトでない");
        var vars = new Dictionary<string, string>(StringComparer.Ordinal);
        // Template fields become substitution variables. A non-string value is inserted as its
        // JSON text, so a number 3 becomes "3".
        if (scene["template"]?["fields"] is JsonObject fields)
            foreach (var (k, v) in fields) vars[k] = v?.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v?.ToJsonString() ?? "";

        var voicesOf = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        if (scene["actors"] is JsonArray actors)
            foreach (var actor in actors.OfType<JsonObject>())
            {
                // Actors without a string id or an object voice are skipped. Lines naming them
                // then fail the lookup below.
                if (Str(actor["id"]) is not { } name || actor["voice"] is not JsonObject v) continue;
                voicesOf[name] = Usable(v);
                if (!ReferenceEquals(voicesOf[name], v)) log?.Invoke($"人物「{name}」の声 VOICEVOX:{Str(v["speaker"])} はアプリでは使わないので VOICEVOX:{Str(voicesOf[name]["speaker"])} で合成する（残作業 72）");
            }

        // Only a literal JSON true counts; a truthy string or 1 does not select an entry.
        var targets = (scene["audio"] as JsonArray)?.OfType<JsonObject>().Where(a => a["speech"] is JsonValue v && v.GetValueKind() == JsonValueKind.True).ToList() ?? [];
        // This check sees the whole scene before the onlyAudio filter, so a filter that matches
        // nothing returns an empty list instead of throwing.
        if (targets.Count == 0) throw new InvalidOperationException("speech: true の録音が無い");

        // All scripts are validated here first, so an empty text, a stray "at" or an unknown actor
        // aborts before any slow synthesis starts.
        var scriptsOf = new List<(string Id, SortedDictionary<string, JsonNode?> Voices, List<ScriptLine> Lines)>();
        foreach (var audio in targets)
        {
            var id = Str(audio["id"]) ?? "";
            if (onlyAudio is not null && !onlyAudio.Contains(id)) continue;
            var lines = new List<ScriptLine>();
            var voices = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
            var script = (audio["script"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (script.Count == 0) throw new InvalidOperationException($"録音「{id}」に台本が無い");

            for (var n = 0; n < script.Count; n++)
            {
                var item = script[n];
                var sid = Str(item["id"]) ?? $"s{n + 1}";
                var text = NorroRia.Motion.ScenePlayer.FillFields(Str(item["text"]) ?? "", vars).Trim();
                if (text.Length == 0) throw new InvalidOperationException($"台本「{sid}」の文が空");
                // Line times are decided by synthesis and written back by Write, so a preset time
                // is rejected.
                if (item.ContainsKey("at")) throw new InvalidOperationException($"台本「{sid}」に at がある（時刻は合成で決まる）");
                var who = Str(item["actor"]) ?? "";
                if (!voicesOf.TryGetValue(who, out var v)) throw new InvalidOperationException($"台本「{sid}」の actor「{who}」に voice が無い");
                if (Str(v["engine"]) != "voicevox") throw new InvalidOperationException($"人物「{who}」の voice：アプリの中で合成できるのは engine「voicevox」だけ（今は「{Str(v["engine"])}」）");
                // The SortedDictionary keeps actors in ordinal order, which fixes the order of
                // voices in the description and its hash.
                voices[who] = v;
                lines.Add(new(sid, text, item["pause_s"], v));
            }

            scriptsOf.Add((id, voices, lines));
        }

        // The progress total counts lines across all selected recordings, so it advances once per
        // synthesized line.
        var total = scriptsOf.Sum(s => s.Lines.Count);
        var done = 0;
        var synthed = new List<(string Id, SortedDictionary<string, JsonNode?> Voices, List<(ScriptLine Line, LineAudio Said)> Parts)>();
        foreach (var (id, voices, lines) in scriptsOf)
        {
            log?.Invoke($"録音「{id}」：{lines.Count} 文を合成する");
            var parts = new List<(ScriptLine, LineAudio)>();
            foreach (var line in lines) { Cancel(); progress?.Invoke(++done, total); parts.Add((line, SynthLine(core, line.Text, line.Voice, log))); }
            synthed.Add((id, voices, parts));
        }

        Cancel();
        return synthed.Select(s => Write(outDir, s.Id, s.Voices, s.Parts)).ToList();
    }

    /// <summary>
    /// Returns null for anything that is not a JSON string, numbers included.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : null;

    // --- 声を出す。

    static double Frames(double sec, double speed) => MathF.Round(MathF.Round((float)sec * (float)Fps) / (float)speed) / Fps;

    /// <summary>1 文を合成して、48kHz の音と口の形のキーを返す。</summary>
    static LineAudio SynthLine(VoicevoxCore core, string text, JsonObject voice, Action<string>? log)
    {
        var speaker = Str(voice["speaker"]) ?? throw new InvalidOperationException("VOICEVOX の voice には speaker が要る");
        var style = Str(voice["style"]) ?? "ノーマル";
        // Missing speed means 1.0. It scales the engine's speedScale and every phoneme duration
        // through Frames.
        var speed = voice["speed"]?.GetValue<double>() ?? 1.0;

        // 声を付けて、クエリを作って、喋らせる。中は CORE の 16bit を 2 倍にする（外は 48000Hz で出す）。
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The id from Prepare is reused for both the query and the synthesis, so both use the same
        // prepared voice.
        var sid = core.Prepare(speaker, style);    // この答えで選んだ声——合成するときも使う
        var tPrepare = sw.ElapsedMilliseconds;
        sw.Restart();
        var q = JsonNode.Parse(core.CreateAudioQuery(text, sid))!.AsObject();
        var tQuery = sw.ElapsedMilliseconds;
        // The query is edited before synthesis: 24 kHz mono is forced so ReadCoreWav's format
        // check and the exact 2× upsample hold.
        q["speedScale"] = speed;
        q["outputSamplingRate"] = CoreRate;
        q["outputStereo"] = false;
        sw.Restart();
        var pcm = ReadCoreWav(core.Synthesize(q.ToJsonString(), sid));
        var tSynth = sw.ElapsedMilliseconds;
        sw.Restart();
        var samples = Upsample2x(pcm);
        var tUp = sw.ElapsedMilliseconds;

        // Phoneme times are recomputed from the query itself rather than measured from the audio.
        // The log below reports how far the computed length is from the WAV length.
        var syl = BuildSyllables(q, speed, out var total);
        if (syl.Count == 0) throw new InvalidOperationException("読める文字が無い文（" + text + "）");
        var keys = BuildVisemes(syl);
        // Returned Start/End come from the first syllable's consonant onset and the last
        // syllable's end, not from the WAV edges.
        var wavSec = samples.Length / (double)Rate;
        log?.Invoke($"  声の用意 {tPrepare}ms・解析 {tQuery}ms・合成 {tSynth}ms・2 倍 {tUp}ms／計算の長さ {total:F3} 秒・WAV {wavSec:F3} 秒（差 {Math.Round((wavSec - total) * 1000.0, 1):+0.0;-0.0;+0.0}ms）");
        // 台本の音素の開始・終わりを WAV の時刻に直したもの。
        return new(samples, syl[0].ConsonantStart, syl[^1].End, keys, "VOICEVOX:" + speaker, "VOICEVOX CORE " + core.Version);
    }

    /// <summary>声の CORE が出す WAV（24kHz・16bit）から PCM を読む。</summary>
    static short[] ReadCoreWav(byte[] b)
    {
        // The first 12 bytes must be a RIFF header with the WAVE form type; chunks are then walked
        // from offset 12.
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("CORE の WAV が RIFF/WAVE でない");
        var pos = 12;
        int fmt = 0, rate = 0, bits = 0;
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var size = BitConverter.ToInt32(b, pos + 4);
            // Reads from the fmt chunk body: the 16-bit value at offset 2 (the channel count), the
            // sample rate at offset 4, and the bits per sample at offset 14.
            if (id == "fmt ") { fmt = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
            else if (id == "data")
            {
                if (fmt != 1 || rate != CoreRate || bits != 16) throw new InvalidDataException($"想定外の WAV（{rate}Hz・{fmt}ch・{bits}bit）");
                // The sample count is capped by the bytes actually present, so a data chunk whose
                // declared size overruns the buffer is read as far as it goes.
                var n = Math.Min(size, b.Length - pos - 8) / 2;
                var x = new short[n];
                Buffer.BlockCopy(b, pos + 8, x, 0, n * 2);
                return x;
            }
            // RIFF chunks are padded to even length, so an odd size skips one extra byte.
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("CORE の WAV に data が無い");
    }

    /// <summary>周波数領域で 2 倍にする。FFT にかけ、高い帯域をゼロで埋めて逆変換する。</summary>
    static double[] Upsample2x(short[] x)
    {
        // Transform size n is the smallest power of two that is at least 4 and holds all samples.
        // The rest is zero padding, which is later cut off.
        var n = 4;
        while (n < x.Length) n <<= 1;
        var N = n * 2;
        var re = new double[N];
        var im = new double[N];
        for (var i = 0; i < x.Length; i++) re[i] = x[i];
        new Fft(n).Transform(re, im, inverse: false);
        // Moves the negative-frequency half of the n-point spectrum to the top of the 2n-point
        // array. With n=4 and N=8, bin 3 goes to bin 7, and bins 0–1 stay.
        for (var i = 1; i < n / 2; i++) { re[N - i] = re[n - i]; im[N - i] = im[n - i]; }
        // The Nyquist bin is split in half between its positive and mirrored position, keeping the
        // padded spectrum conjugate-symmetric.
        var m0 = re[n / 2] * 0.5;
        var m1 = im[n / 2] * 0.5;
        // Clears indices n/2 through N−n/2 inclusive, which is N−n+1 entries. With n=4 this clears
        // 2..6, and bins 2 and 6 then get the halved Nyquist value.
        Array.Clear(re, n / 2, N - n + 1);
        Array.Clear(im, n / 2, N - n + 1);
        re[n / 2] = m0; im[n / 2] = m1;
        re[N - n / 2] = m0; im[N - n / 2] = -m1;
        new Fft(N).Transform(re, im, inverse: true);
        // Every output sample is scaled by 2/N, which equals 1/n.
        var f = 2.0 / N;
        // Only the first 2×x.Length samples are kept, which drops the part that came from zero
        // padding.
        var outn = new double[x.Length * 2];
        for (var i = 0; i < outn.Length; i++) outn[i] = re[i] * f;
        return outn;
    }

    // --- 音素の時刻（VOICEVOX のクエリ）。

    sealed record Syllable(string Kana, string Romaji, string Vowel, double ConsonantStart, double Start, double End);

    static List<Syllable> BuildSyllables(JsonObject q, double speed, out double total)
    {
        var abs = new List<Syllable>();
        // Frames snaps a duration to the 93.75 fps grid, divides by speed and rounds again. For
        // example, 0.1 s is 9.375 frames, rounded to 9; at speed 1.5 that is 6 frames, so 0.064 s.
        double t = Frames((double)q["prePhonemeLength"]!, speed);
        foreach (var phrase in q["accent_phrases"]!.AsArray().OfType<JsonObject>())
        {
            var moras = phrase["moras"]!.AsArray().OfType<JsonObject>().ToList();
            for (var i = 0; i < moras.Count; i++)
            {
                var mora = moras[i];
                var c = Str(mora["consonant"]);
                var v = (string)mora["vowel"]!;
                var c1 = Frames((double?)mora["consonant_length"] ?? 0, speed);
                var v1 = Frames((double)mora["vowel_length"]!, speed);
                // 疑問文の句の最後の音は、語尾を上げる分だけ伸ばす。
                if (i == moras.Count - 1 && (bool?)phrase["is_interrogative"] == true && (double?)mora["pitch"] is { } pitch && pitch != 0)
                    v1 += Frames(UpspeakS, speed);
                // s0 is the consonant onset, s1 the vowel onset and s2 the end. With no consonant,
                // s0 equals s1.
                var s0 = t;
                var s1 = t + c1;
                var s2 = t + c1 + v1;
                t += c1 + v1;
                if (v == "N") abs.Add(new("ん", "n", "", s0, s1, s2));
                else if (v == "cl") abs.Add(new("っ", "", "", s0, s1, s2));
                else
                {
                    var r = v.ToLowerInvariant();
                    // Romaji is consonant plus lowercased vowel, so "k"+"a" gives "ka".
                    var con = c is "f" ? "h" : c ?? "";  // 「ふ」の子音 f は h として扱う
                    abs.Add(new((string)mora["text"]!, con + r, r, s0, s1, s2));
                }
            }
            // A pause mora advances time without producing a syllable, which leaves a gap that
            // BuildVisemes can mark with "sil".
            if (phrase["pause_mora"] is JsonObject pm) t += Frames((double?)pm["consonant_length"] ?? 0, speed) + Frames((double)pm["vowel_length"]!, speed);
        }
        // total adds the trailing silence and is used only for the length comparison in the log.
        total = t + Frames((double)q["postPhonemeLength"]!, speed);
        return abs;
    }

    static bool IsVowel(string? p) => p is "a" or "i" or "u" or "e" or "o";
    static string VowelViseme(string? p) => p switch { "a" => "A", "i" => "I", "u" => "U", "e" => "E", _ => "O" };

    /// <summary>母音でない音素を、口の形と重みにする。</summary>
    static (string V, double W)? PhoneViseme(string? p) => p switch
    {
        "b" or "m" or "p" => ("MBP", 1.0),
        "f" or "v" => ("FV", 1.0),
        "w" => ("U", 0.6),
        "N" => ("MBP", 0.5),   // ん——口を軽く閉じる
        "Q" => ("sil", 1.0),    // っ——黙る
        _ => null
    };

    /// <summary>音節を、音素ごとの区間にする。</summary>
    static List<(string Phone, double Start, double End)> SplitSyllable(Syllable s)
    {
        // ん and っ each become a single span from consonant onset to end, mapped later to "N" and
        // "Q".
        if (s.Kana == "ん") return [("N", s.ConsonantStart, s.End)];
        if (s.Kana == "っ") return [("Q", s.ConsonantStart, s.End)];

        var r = s.Romaji;
        // The consonant part is the romaji minus its final vowel letter, so "sha" gives "sh".
        // Romaji without a vowel ending is kept whole.
        var c = r.Length > 0 && IsVowel(r[^1..]) ? r[..^1] : r;
        if (r is "fu" or "hu") c = "h";
        var parts = new List<(string, double, double)>();
        if (c.Length > 0) parts.Add((c, s.ConsonantStart, s.Start));
        if (IsVowel(s.Vowel)) parts.Add((s.Vowel, s.Start, s.End));
        return parts;
    }

    static List<Key> BuildVisemes(List<Syllable> syl)
    {
        var keys = new List<Key>();
        string? lastVowel = null;
        void Push(double t, string v, double w)
        {
            // Times are clamped to zero or later, rounded to 4 decimals and never allowed to go
            // backwards, so keys stay non-decreasing.
            t = Math.Round(Math.Max(0, t), 4);
            if (keys.Count > 0 && t < keys[^1].T) t = keys[^1].T;
            // A repeat of the current shape and weight is dropped. A new shape at the same instant
            // replaces the previous key instead of stacking.
            if (keys.Count > 0 && keys[^1].V == v && Math.Abs(keys[^1].W - w) < 1e-9) return;
            if (keys.Count > 0 && Math.Abs(keys[^1].T - t) < 1e-9) { keys[^1] = new(t, v, w); return; }
            keys.Add(new(t, v, w));
        }

        // Every line's keys start closed at time 0 and end closed at the last syllable's end.
        Push(0, "sil", 1);
        for (var n = 0; n < syl.Count; n++)
        {
            var s = syl[n];
            var parts = SplitSyllable(s);
            // A syllable whose kana is ー holds the last vowel shape seen across its vowel span.
            if (s.Kana == "ー" && lastVowel is not null) parts = [(lastVowel, s.Start, s.End)];
            // A gap of at least GapS (20 ms) before this syllable's first phone closes the mouth
            // at the previous syllable's end.
            if (n > 0 && parts.Count > 0 && parts[0].Start - syl[n - 1].End >= GapS) Push(syl[n - 1].End, "sil", 1);

            var prevMid = n > 0 ? (syl[n - 1].Start + syl[n - 1].End) / 2 : 0;
            foreach (var (ph, a, b) in parts)
            {
                if (IsVowel(ph)) { Push(a, VowelViseme(ph), 1); lastVowel = ph; continue; }
                if (PhoneViseme(ph) is not { } vv) continue;
                var t = a;
                // A lip closure starts at least CloseS before the vowel but not before the middle
                // of the previous syllable. For example, a consonant at 1.00 s, a vowel at 1.03 s
                // and a previous midpoint of 0.90 s give 0.97 s.
                if (vv.V == "MBP" && ph != "N") t = Math.Max(Math.Min(t, s.Start - CloseS), prevMid);
                else if (vv.V == "U") t = Math.Max(Math.Min(t, s.Start - RoundS), prevMid);
                Push(t, vv.V, vv.W);
            }
        }
        Push(syl[^1].End, "sil", 1);
        return keys;
    }

    // --- 1 つの録音にまとめる。

    static Written Write(string outDir, string audioId, SortedDictionary<string, JsonNode?> voices, List<(ScriptLine Line, LineAudio Said)> parts)
    {
        // 文ごとに開始時刻を決めて、音声を積む。
        var so = new List<(ScriptLine Line, LineAudio Said, double Off, double ArgStart, double ArgEnd)>();
        // pos tracks where the previous line's speech ended on the recording timeline.
        double pos = HeadS;
        for (var i = 0; i < parts.Count; i++)
        {
            var (line, said) = parts[i];
            // The first line's speech begins at HeadS. Each later line starts its pause_s, or 0.25
            // s, after the previous line ended.
            var off = i == 0 ? HeadS : pos + (line.Pause?.GetValue<double>() ?? DefaultPauseS);
            // shift is where the line's own audio is placed, so that its Start lands on off. For
            // example, with Start 0.1 and End 1.5 the first line gets shift 0.1 and ends at pos
            // 1.6. The next line, with Start 0.12, gets shift 1.73 and speaks at 1.85.
            var shift = Math.Max(0, off - said.Start);
            off = shift + said.Start;
            pos = shift + said.End;
            so.Add((line, said, shift, off, pos));
        }

        // The total length is the last line's end plus TailS, and the WAV has exactly this many
        // samples.
        var nSamples = (int)Math.Round((pos + TailS) * (double)Rate);
        var mix = new double[nSamples];
        var keys = new List<Key>();
        var lines = new JsonArray();
        foreach (var (line, said, off, a, b) in so)
        {
            var o = (int)Math.Round(off * Rate);
            // Lines are added into the mix, so overlapping edge silences sum. Audio past the end
            // of the buffer is cut.
            var n = Math.Min(said.Samples.Length, nSamples - o);
            for (var i = 0; i < n; i++) mix[o + i] += said.Samples[i];
            foreach (var k in said.Keys)
            {
                var t = Math.Round(k.T + off, 4);
                // Across lines, a key that repeats the previous shape and weight is dropped.
                if (keys.Count > 0 && keys[^1].V == k.V && Math.Abs(keys[^1].W - k.W) < 1e-9) continue;
                // A key that does not come after the last one takes the last one's time. If that
                // last key is a "sil", it is overwritten rather than followed.
                if (keys.Count > 0 && t <= keys[^1].T)
                {
                    t = keys[^1].T;
                    if (keys[^1].V == "sil") { keys[^1] = new(t, k.V, k.W); continue; }
                }
                keys.Add(new(t, k.V, k.W));
            }
            var o1 = new JsonObject { ["id"] = line.Id, ["text"] = line.Text, ["at"] = Math.Round(a, 3), ["end"] = Math.Round(b, 3) };
            if (line.Pause is not null) o1["pause_s"] = line.Pause.DeepClone();
            lines.Add(o1);
        }
        // Ensures the merged track starts with a closed mouth at 0 when the first line's keys
        // start later.
        if (keys.Count > 0 && keys[0].T > 0.0) keys.Insert(0, new(0.0, "sil", 1.0));

        var apply = new JsonObject();
        foreach (var (k, v) in voices) apply[k] = v!.DeepClone();
        Directory.CreateDirectory(outDir);
        // 子キーは名順で書く
        var h = SHA1.HashData(Encoding.UTF8.GetBytes(Sorted(apply).ToJsonString(Compact)));
        // The file stem is the audio id plus the first 8 hex characters of a SHA-1 over the
        // key-sorted compact voice JSON, so changed voice settings yield new file names.
        var stem = audioId + "." + Convert.ToHexString(h).ToLowerInvariant()[..8];
        var wav = stem + ".wav";
        var visemesName = stem + ".visemes.json";
        var metaPath = Path.Combine(outDir, stem + ".speech.json");
        // The description is removed before the WAV and keys are written and is written last, so
        // it exists only alongside a finished set.
        File.Delete(metaPath);  // ゴミを読むよりは読めない方がまし

        WriteWav(Path.Combine(outDir, wav), mix);
        // Keys are written by hand one per line, with numbers formatted by Py.
        File.WriteAllText(Path.Combine(outDir, visemesName), "[\n" + string.Join(",\n", keys.Select(k => $"  {{\"t\": {Py(k.T)}, \"v\": \"{k.V}\", \"w\": {Py(k.W)}}}")) + "\n]\n", new UTF8Encoding(false));
        var duration = Math.Round(nSamples / (double)Rate, 3);

        var meta = new JsonObject
        {
            ["schema"] = "atoi-speech-1",
            ["voices"] = apply,
            ["audio"] = audioId,
            ["engine_version"] = string.Join("・", parts.Select(p => p.Said.Version).Distinct().OrderBy(x => x, StringComparer.Ordinal)),
            ["sample_rate"] = Rate,
            ["duration_s"] = duration,
            ["credit"] = string.Join("・", parts.Select(p => p.Said.Credit).Distinct().OrderBy(x => x, StringComparer.Ordinal)),
            ["wav"] = wav,
            ["visemes"] = visemesName,
            ["lines"] = lines
        };
        // The description goes to a temporary path first and is then handed to AtomicFile.Commit
        // under its final name.
        var tmp = AtomicFile.TempPath(metaPath, ".tmp");
        File.WriteAllText(tmp, meta.ToJsonString(Indented) + "\n", new UTF8Encoding(false));
        AtomicFile.Commit(tmp, metaPath);

        return new(audioId, metaPath, wav, duration, parts.Count);
    }

    /// <summary>素材 JSON は名前順（キー順）を直列化の決まりにしている。ハッシュを取る前に、ここでも揃える。</summary>
    static JsonNode? Sorted(JsonNode? n) => n switch
    {
        JsonObject o => new JsonObject(o.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, Sorted(kv.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        _ => n?.DeepClone()
    };

    /// <summary>.NET の R で数を書く。整数でも .0 を付ける。</summary>
    static string Py(double d)
    {
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        // The round-trip string gains ".0" only when it has neither a decimal point nor an
        // exponent, so 1 becomes "1.0" while 0.25 and 1E-05 stay as they are.
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    /// <summary>録音と同じ 48kHz／16bit／モノラルで書く。</summary>
    static void WriteWav(string path, double[] mix)
    {
        using var f = File.Create(path);
        using var w = new BinaryWriter(f);
        // Two bytes per sample. The RIFF size is 36 plus the data because the header totals 44
        // bytes.
        var dataBytes = mix.Length * 2;
        // The fmt fields follow: PCM format 1, one channel, Rate, a byte rate of Rate×2, a block
        // align of 2 and 16 bits.
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);
        // Mixed samples are rounded and clamped into the 16-bit range, so overlapping loud parts
        // saturate rather than wrap.
        foreach (var x in mix) w.Write((short)Math.Clamp(Math.Round(x), short.MinValue, short.MaxValue));
    }
}
