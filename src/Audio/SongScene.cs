/*
 * Turns an analysed song, its lyrics and two WAV recordings into a scene folder. Build cuts the
 * mix and the vocal to whole bars counted from a 1-based start bar, and moves section and lyric
 * timings so the cut begins at zero. It then fills the song, audio, camera, length and
 * choreography of a JSONC template; ComposeChoreo assembles the choreography from named rules for
 * one mood, and ChoreoSeed gives it a seed that depends only on bars, tempo and lyric text. When a
 * cast whose body scale from CastBodyScale exceeds 1 is passed, formations are swapped and
 * set_overrides_taller is merged in through MergeInto. WriteTo saves the Result under the file
 * names the scene refers to.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

/// <summary>
/// 持ち込みの曲：曲と 歌詞 を「シーン」にする。
/// </summary>
public static partial class SongScene
{
    /// <summary>
    /// 連れている歌う人の体の大きさ。映っている体で一番大きい 頭 の高さを
    /// 基準の頭の高さで割る。体が無いか基準より大きくないときは 1（変えない）。
    /// </summary>
    public static double CastBodyScale(
        IReadOnlyList<JsonObject> cast,
        Func<string, double?> restHeadCm,
        double refHeadCm)
    {
        // tallest stays null until some cast member has a string "body" whose rest head height
        // restHeadCm knows; members without one, or with a null height, are skipped.
        double? tallest = null;
        foreach (var it in cast)
        {
            if (it["body"] is JsonValue v && v.TryGetValue<string>(out var body))
            {
                var h = restHeadCm(body);
                if (h is { } cm && (tallest is null || cm > tallest.Value))
                    tallest = cm;
            }
        }
        // The 0.001 margin keeps a body equal to the reference at exactly 1. Example: tallest 180
        // cm against a reference of 150 gives 1.2; an empty cast or a tallest of 150 gives 1.0.
        return tallest is { } t && t > refHeadCm + 0.001 ? t / refHeadCm : 1.0;
    }

    /// <summary>
    /// 振りの種：歌詞の字・小節数・テンポから作る FNV-1a。
    /// 同じ 歌詞・同じ小節数なら何度作っても同じ振りになる。0 にはしない。
    /// </summary>
    public static int ChoreoSeed(int bars, double tempo, IEnumerable<string> lineTexts)
    {
        // Tempo is written to three decimals in invariant culture, so the culture's decimal
        // separator cannot change the seed; 8 bars at 128 bpm with lines "a" and "b" hash the text
        // "8|128.000|a\nb".
        var src = $"{bars}|{tempo.ToString("0.000", CultureInfo.InvariantCulture)}|" + string.Join("\n", lineTexts);
        uint h = 2166136261;
        // FNV-1a over the UTF-8 bytes, one byte at a time: xor, then multiply; the same text
        // always gives the same hash, and any change in bars, tempo or line order changes it.
        foreach (var b in Encoding.UTF8.GetBytes(src))
        {
            h ^= b;
            h *= 16777619;
        }
        // Masking the top bit keeps the int non-negative, and a masked hash of 0 is replaced by 1
        // so the seed is never 0.
        var seed = unchecked((int)(h & 0x7fffffff));
        return seed != 0 ? seed : 1;
    }

    /// <summary>
    /// PCM 録音の中を <paramref name="s0"/>〜<paramref name="s0"/>+
    /// <paramref name="n"/> 標本（片方の チャンネル の数）で切る。切った
    /// 部分だけの WAV。
    /// </summary>
    public static byte[] CutWav(byte[] wav, long s0, long n, out int sampleRate, out long frames)
    {
        var (dataOffset, dataLen, channels, rate, bits) = LyricLines.WavInfo(wav);
        // block is bytes per frame, e.g. 2 channels × 16 bits / 8 = 4, so s0 and n count frames,
        // not bytes.
        var block = channels * bits / 8;
        var total = dataLen / block;
        // Start and length are clamped to the data, so an overlong cut yields fewer or zero frames
        // instead of throwing; with 1000 frames, s0 990 and n 50 give 10 frames, and a negative n
        // gives 0.
        var startF = Math.Clamp(s0, 0, total);
        frames = Math.Clamp(n, 0, total - startF);
        // checked makes an output too large for an int array throw OverflowException instead of
        // wrapping.
        var dataOut = checked((int)(frames * block));
        // The output is a fresh 44-byte header (RIFF, a 16-byte fmt chunk, data) followed by the
        // copied frames.
        var o = new byte[44 + dataOut];
        using (var ms = new MemoryStream(o))
        using (var bw = new BinaryWriter(ms))
        {
            bw.Write("RIFF"u8);
            // The RIFF size counts everything after its own field: the remaining 36 header bytes
            // plus the data.
            bw.Write(36 + dataOut);
            bw.Write("WAVE"u8);
            bw.Write("fmt "u8);
            bw.Write(16);
            // Format tag 1 marks plain PCM; byte rate and block align are recomputed from the
            // source's channels and bits.
            bw.Write((short)1);
            bw.Write((short)channels);
            bw.Write(rate);
            bw.Write(rate * block);
            bw.Write((short)block);
            bw.Write((short)bits);
            bw.Write("data"u8);
            bw.Write(dataOut);
        }
        // Copies frames starting at the source data offset plus startF frames.
        Buffer.BlockCopy(wav, dataOffset + checked((int)(startF * block)), o, 44, dataOut);
        sampleRate = rate;
        return o;
    }

    /// <param name="templateJson">ひな形（bring_song。JSONC）</param>
    /// <param name="songJson">曲の解析（song.json）</param>
    /// <param name="lyricsJson">曲の 歌詞</param>
    /// <param name="mixWav">完成した曲（伴奏 + 歌声、WAV）</param>
    /// <param name="vocalWav">歌声だけの声</param>
    /// <param name="fromBar">1 始まりの小節。ここから切り出す</param>
    /// <param name="bars">作る小節数（始まりの小節からの数）</param>
    /// <param name="note">シーンで断る出処</param>
    /// <param name="mood">振りの雰囲気（choreo_by_mood のキー。無ければ mid）</param>
    /// <param name="moodNote">雰囲気を選んだわけ（見出しに書く）</param>
    /// <param name="cast">連れている歌う人。1〜4 人</param>
    /// <param name="castBody">歌う人の体の大きさ（1 より大きいと並びの替えと床の広げを使う）</param>
    public static Result Build(
        string templateJson, string songJson, string lyricsJson,
        byte[] mixWav, byte[] vocalWav,
        int fromBar, int bars, string note,
        string? mood = null, string? moodNote = null,
        IReadOnlyList<JsonObject>? cast = null, double castBody = 1.0)
    {
        // A null cast is allowed and skips all cast handling; a non-null one must hold 1 to 4
        // singers.
        if (cast is not null && (cast.Count < 1 || cast.Count > 4))
            throw new ArgumentOutOfRangeException(nameof(cast), cast.Count,
                "歌う人は 1〜4 人");
        var song = JsonNode.Parse(songJson)!.AsObject();
        var lyrics = JsonNode.Parse(lyricsJson)!.AsObject();
        var tempo = song["tempo"]!.GetValue<double>();
        var first = song["first_beat_s"]!.GetValue<double>();

        // A bar is four beats of 60/tempo seconds. Example: tempo 120, first beat 0.5 s, fromBar
        // 9, bars 4 gives bar0 = 0.5 + 8 × 2 = 16.5 s, t1 = 24.5 s and toBar 12.
        var bar0 = first + (fromBar - 1) * (240.0 / tempo); // 始まりの小節線
        var t1 = bar0 + bars * (240.0 / tempo);
        var toBar = fromBar + bars - 1;

        (byte[] Wav, long Frames) Cut(byte[] wav, int rateAt)
        {
            var info = LyricLines.WavInfo(wav);
            // The vocal must share the mix's sample rate, so both cuts cover the same frames; the
            // mix passes its own check.
            if (info.Rate != rateAt) throw new InvalidDataException($"歌声の標本の速さ {info.Rate} が混ざった録音 {rateAt} と違う");
            // Each end is rounded to a frame on its own, so both recordings get identical frame
            // ranges; 16.5 s at 44100 Hz starts at frame 727650.
            var a0 = (long)Math.Round(bar0 * rateAt);
            var a1 = (long)Math.Round(t1 * rateAt);
            var c = CutWav(wav, a0, a1 - a0, out var _, out var f);
            return (c, f);
        }

        var rate = LyricLines.WavInfo(mixWav).Rate;
        var (mix, mixFrames) = Cut(mixWav, rate);
        var (vocal, vocalFrames) = Cut(vocalWav, rate);
        // T0Exact is the rounded start frame turned back into seconds, so lyrics shift by where
        // the cut audio really starts; SceneJson and LyricsJson are filled in later.
        var r = new Result
        {
            SceneJson = "", LyricsJson = "",
            Mix = mix, Vocal = vocal,
            T0Exact = (double)(long)Math.Round(bar0 * rate) / rate,
            T1 = t1,
            MixSeconds = (double)mixFrames / rate,
            VocalSeconds = (double)vocalFrames / rate,
        };

        // 区切り：始まりの小節を 1 として数え直し、切り出しの外は捨てる。
        var sections = new JsonArray();
        // Each section is intersected with fromBar..toBar and renumbered from 1, and sections
        // wholly outside are dropped. Example: a section at bar 5 for 8 bars (5–12) with fromBar 9
        // and toBar 12 becomes bar 1, 4 bars.
        foreach (var s in song["sections"]!.AsArray().OfType<JsonObject>())
        {
            var bar = s["bar"]!.GetValue<int>();
            var end = bar + s["bars"]!.GetValue<int>() - 1;
            var a = Math.Max(bar, fromBar);
            var b = Math.Min(end, toBar);
            if (a > b) continue;
            sections.Add(new JsonObject
            {
                ["id"] = s["id"]!.GetValue<string>(),
                ["kind"] = s["kind"]!.GetValue<string>(),
                ["bar"] = a - fromBar + 1,
                ["bars"] = b - a + 1,
            });
            r.Sections.Add((s["id"]!.GetValue<string>(), s["kind"]!.GetValue<string>(), a - fromBar + 1, b - a + 1));
        }

        // The language is judged from every lyric line, including lines outside the cut.
        r.Lang = LyricLanguage.FromLines(lyrics["lines"]!.AsArray().OfType<JsonObject>()
            .Select(l => l["text"]!.GetValue<string>())).SceneLang;
        var script = new JsonArray();
        // A line is kept only when it starts in [T0Exact, t1): one that starts before the cut is
        // dropped even if it is still sung, and one that starts inside may end after t1.
        var lines = lyrics["lines"]!.AsArray().OfType<JsonObject>()
            .Where(l =>
            {
                var s = l["start"]!.GetValue<double>();
                return r.T0Exact <= s && s < t1;
            })
            .ToList();
        foreach (var l in lines)
        {
            // Script times are relative to the cut start; their ends are not clipped to t1, unlike
            // the lyrics file below.
            var a0 = l["start"]!.GetValue<double>() - r.T0Exact;
            var a1 = l["end"]!.GetValue<double>() - r.T0Exact;
            script.Add(new JsonObject
            {
                ["id"] = l["id"]!.GetValue<string>(),
                ["at"] = a0,
                ["end"] = a1,
                ["text"] = l["text"]!.GetValue<string>(),
                ["actor"] = l["actor"]!.GetValue<string>(),
            });
        }
        r.Lines = lines.Count;

        // 歌詞 も切り出しと同じ範囲にする：シーンの始まりが始まりの小節線。
        var lyricsJ = (JsonObject)lyrics.DeepClone();
        lyricsJ["bars"] = bars;
        lyricsJ["first_beat_s"] = 0.0;
        lyricsJ["length_s"] = Math.Round(r.MixSeconds, 3);
        lyricsJ["cut_from_s"] = Math.Round(r.T0Exact, 4);
        lyricsJ["cut_from_bar"] = fromBar;
        // sung_from_s is the first kept line's offset, or null when no line falls in the cut;
        // script is in the same order as lines.
        lyricsJ["sung_from_s"] = r.Lines > 0 ? script[0]!["at"]!.GetValue<double>() : null;
        lyricsJ["lines"] = new JsonArray(lines
            .Select(l =>
            {
                // Each line is cloned because a JsonNode can belong to only one parent, and the
                // kept lines still belong to lyrics.
                var c = (JsonObject)l.DeepClone();
                c["start"] = l["start"]!.GetValue<double>() - r.T0Exact;
                // 終わりは切り出しの終わりまでに切る
                c["end"] = Math.Min(l["end"]!.GetValue<double>(), t1) - r.T0Exact;
                return c;
            })
            .ToArray());
        r.LyricsJson = lyricsJ.ToJsonString(Out);

        // The template may hold comments and trailing commas.
        var doc = JsonNode.Parse(templateJson, documentOptions: Jsonc)!.AsObject();
        JsonObject? formationTaller = null;
        // set_overrides_taller is always removed from the scene and held aside, to be merged only
        // for a taller cast.
        var setTaller = doc["set_overrides_taller"] as JsonObject;
        doc.Remove("set_overrides_taller");
        if (doc["choreo_parts"] is JsonObject choreoParts
            && doc["choreo_by_mood"] is JsonObject moods)
        {
            formationTaller = choreoParts["formation_taller"] as JsonObject;
            // A null or unknown mood falls back to mid; if the template has no mid either, this
            // throws.
            var moodKey = mood is not null && moods[mood] is JsonObject ? mood : "mid";
            var composed = ComposeChoreo(choreoParts, moods[moodKey] as JsonObject
                ?? throw new InvalidDataException("ひな形の choreo_by_mood に " + moodKey + " が無い"));
            // ChoreoMood records the requested mood only when it exists, otherwise it stays "mid".
            if (mood is not null && moods[mood] is JsonObject)
                r.ChoreoMood = mood;
            // choreo_parts のあったところへ choreo を置き、キーの並びは保つ
            var rebuilt = new JsonObject();
            // Every property is removed from doc first, so its node can be re-added to rebuilt.
            // This puts choreo where choreo_parts was, drops choreo_by_mood and keeps the other
            // keys in order; ToList snapshots the pairs before removal.
            foreach (var kv in doc.ToList())
            {
                doc.Remove(kv.Key);
                if (kv.Key == "choreo_parts") rebuilt["choreo"] = composed;
                else if (kv.Key != "choreo_by_mood") rebuilt[kv.Key] = kv.Value;
            }
            doc = rebuilt;
        }
        else if (doc["choreo_by_mood"] is JsonObject moods0)
        {
            // Without choreo_parts, a known mood's block is copied as choreo; otherwise any choreo
            // the template has stays. choreo_by_mood is removed either way.
            if (mood is not null && moods0[mood] is JsonObject m0)
            {
                doc["choreo"] = m0.DeepClone();
                r.ChoreoMood = mood;
            }
            doc.Remove("choreo_by_mood");
        }

        // 種と長さ：Build が縛る値
        r.ChoreoSeed = ChoreoSeed(bars, tempo, lines.Select(l => l["text"]!.GetValue<string>()));
        var seedSrc = new StringBuilder();
        seedSrc.Append($"FNV-1a：小節 {bars}・テンポ {tempo.ToString("0.000", CultureInfo.InvariantCulture)}・行 {lines.Count} 本の字");
        r.ChoreoSeedSource = seedSrc.ToString();
        // Replaces the placeholder seed 1 set by ComposeChoreo.
        if (doc["choreo"] is JsonObject cho) cho["seed"] = r.ChoreoSeed;
        // Length is the nominal bars × bar time rounded to milliseconds, which can differ slightly
        // from MixSeconds after frame rounding or clamping.
        r.LengthSeconds = Math.Round(bars * (240.0 / tempo), 3);
        doc["length_s"] = r.LengthSeconds;

        // 曲：ひな形の song を上書き
        doc["song"] = new JsonObject
        {
            ["audio"] = "song", ["tempo"] = tempo, ["beats_per_bar"] = 4,
            ["first_beat_s"] = 0.0, ["bars"] = bars, ["lyrics"] = "song.lyrics.json",
            ["sections"] = sections,
        };
        // The mix track plays and carries the lyric script; the vocal track is silent and only
        // drives mouthOpen, up to 0.6, with the script of track "song".
        doc["audio"] = new JsonArray
        {
            new JsonObject
            {
                ["id"] = "song", ["file"] = "song.mix.wav", ["at"] = 0.0,
                ["lang"] = r.Lang,
                ["script"] = script,
            },
            // 歌声からは口だけを動かす（鳴らさない）
            new JsonObject
            {
                ["id"] = "vocal", ["file"] = "song.vocal.wav", ["at"] = 0.0,
                ["sound"] = false,
                ["lipsync"] = new JsonObject
                {
                    ["expr"] = "mouthOpen",
                    ["max_weight"] = 0.6,
                    ["script"] = "song",
                },
            },
        };

        // カメラ：区切りの種類ごとの決まった画
        var camArr = new JsonArray();
        foreach (var s in sections.OfType<JsonObject>())
        {
            var camDoc = new JsonObject
            {
                ["at"] = new JsonObject { ["section"] = s["id"]!.GetValue<string>() },
            };
            // Each section gets its kind's shot; a kind missing from Camera throws
            // KeyNotFoundException.
            foreach (var kv in Camera[s["kind"]!.GetValue<string>()]())
                camDoc[kv.Key] = kv.Value!.DeepClone();
            camArr.Add(camDoc);
        }
        doc["camera"] = camArr;

        // The cast is applied before the formation swaps and floor merge below.
        if (cast is not null)
            ApplyCast(doc, cast);

        // 並びの替え：体が大きいときは formation_taller の並びにする
        if (cast is not null && castBody > 1.0 && formationTaller is not null
            && doc["choreo"]?["rules"] is JsonArray rules)
        {
            // Each rule whose do.formation has a different entry in formation_taller is switched
            // to it; the log numbers rules from 1.
            for (var i = 0; i < rules.Count; i++)
            {
                if (rules[i]?["do"] is not JsonObject step) continue;
                if (step["formation"] is JsonValue fv && fv.TryGetValue<string>(out var from)
                    && formationTaller[from] is JsonValue tv && tv.TryGetValue<string>(out var to)
                    && to != from)
                {
                    step["formation"] = to;
                    // The log label is the rule's kind string, else its raw JSON text, else "-".
                    var kind = rules[i]?["kind"] is JsonValue kindV && kindV.TryGetValue<string>(out var k)
                        ? k
                        : rules[i]?["kind"]?.ToJsonString() ?? "-";
                    r.FormationSwaps.Add($"決まり {i + 1}（{kind}）{from} → {to}");
                }
            }
        }

        // 床を広げる
        if (cast is not null && castBody > 1.0 && setTaller is not null)
        {
            // set_overrides is created when missing, and overrides then refers to the object
            // inside doc, so the merge lands in the scene.
            if (doc["set_overrides"] is not JsonObject overrides)
                doc["set_overrides"] = overrides = new JsonObject();
            MergeInto(overrides, setTaller);
            r.SetOverridesTaller = setTaller.ToJsonString();
        }

        foreach (var act in doc["actors"]!.AsArray().OfType<JsonObject>())
        {
            if (act["tracks"] is not JsonObject tracks) continue;
            // Face keys that have duration_s are stretched to the scene length.
            if (tracks["face"] is JsonArray faceArr)
                foreach (var key in faceArr.OfType<JsonObject>())
                    if (key.ContainsKey("duration_s")) key["duration_s"] = r.LengthSeconds;
        }

        // The header lines are // comments, so scene.json is JSONC, like the template.
        var head = new StringBuilder();
        head.Append("// 持ち込みの曲 S-9（引継書 5-54）：ひな形 bring_song の song・audio・length_s・camera を曲から作った（Audio/SongScene.cs）。\n");
        head.Append($"// {note}：小節 {fromBar}〜{toBar}（{r.T0Exact:0.000}〜{t1:0.000} 秒）。録音はこのフォルダ（コミットしない）\n");
        if (mood is not null)
            head.Append($"// 振りの決まりは雰囲気 {r.ChoreoMood}（積み残し 1、5-57）{(moodNote is null ? "" : "：" + moodNote)}\n");
        if (doc["choreo"] is JsonObject)
            head.Append($"// 振りの種 {r.ChoreoSeed}（5-58、{r.ChoreoSeedSource}。同じ曲なら同じ種）\n");
        // Invariant culture keeps castBody printed with a dot, e.g. "1.200".
        if (r.FormationSwaps.Count > 0)
            head.Append(string.Create(CultureInfo.InvariantCulture,
                    $"// 並びの替え（SA7 案 A、11-27）：歌う人の体の大きさ {castBody:0.000} 倍（1 倍より大きい）なので ひな形の formation_taller で ")
                + string.Join("・", r.FormationSwaps) + "\n");
        if (r.SetOverridesTaller is not null)
            head.Append(string.Create(CultureInfo.InvariantCulture,
                $"// 床を広げた（SA8 案 A、11-27）：歌う人の体の大きさ {castBody:0.000} 倍なので ひな形の set_overrides_taller {r.SetOverridesTaller} を set_overrides に重ねた\n"));

        r.SceneJson = head.ToString() + doc.ToJsonString(Out) + "\n";
        return r;
    }

    /// <summary>
    /// 振りを組む：choreo_parts の決まりと雰囲気の rules・exclude から
    /// choreo を一本に組む。
    /// </summary>
    public static JsonObject ComposeChoreo(JsonObject parts, JsonObject mood)
    {
        // rules maps a name to a rule object; mood entries refer to it by name.
        var pool = parts["rules"] as JsonObject
            ?? throw new InvalidDataException("choreo_parts に rules（名前 → 決まり）が無い");
        var lines = new JsonArray();
        foreach (var entry in mood["rules"]?.AsArray()
                 ?? throw new InvalidDataException("choreo_by_mood の雰囲気に rules が無い"))
        {
            switch (entry)
            {
                // A bare name copies that rule unchanged.
                case JsonValue v when v.TryGetValue<string>(out var name):
                    lines.Add((pool[name] ?? throw new InvalidDataException(
                        $"choreo_parts に決まり「{name}」が無い")).DeepClone());
                    break;
                // {"use": name, …} copies the named rule and overwrites its top-level keys with
                // the entry's other keys; this case must come before the plain-object case.
                case JsonObject { } o when o["use"]?.GetValue<string>() is { } use:
                    var b = (JsonObject)(pool[use] ?? throw new InvalidDataException(
                        $"choreo_parts に決まり「{use}」が無い")).DeepClone();
                    foreach (var kv in o)
                        if (kv.Key != "use") b[kv.Key] = kv.Value?.DeepClone();
                    lines.Add(b);
                    break;
                // Any other object is an inline rule, copied as it is; the rules keep the mood's
                // order.
                case JsonObject o:
                    lines.Add(o.DeepClone());
                    break;
                default:
                    throw new InvalidDataException(
                        "choreo_by_mood の rules の要素は 名前・{\"use\": 名前, …}・決まり のどれか");
            }
        }

        // Seed 1 is only a placeholder; Build overwrites it.
        var choreo = new JsonObject { ["seed"] = 1 };
        // exclude keeps the parts' names first, then adds the mood's names not already present,
        // e.g. [a] plus [a, b] gives [a, b].
        var exclude = new List<string>(parts["exclude"]?.AsArray()?.Select(x => x!.GetValue<string>())
            ?? Array.Empty<string>());
        foreach (var e in mood["exclude"]?.AsArray() ?? new JsonArray())
        {
            var name = e!.GetValue<string>();
            if (!exclude.Contains(name)) exclude.Add(name);
        }
        if (exclude.Count > 0)
            choreo["exclude"] = new JsonArray(exclude.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray());
        if (parts["keep"] is JsonObject keep) choreo["keep"] = keep.DeepClone();
        if (parts["formation_spacing"] is JsonObject fspace)
            choreo["formation_spacing"] = fspace.DeepClone();
        choreo["rules"] = lines;
        return choreo;
    }

    /// <summary>JSON オブジェクトを奥行きを送りながらマージ（src → dst、配列は丸ごと上書き）。</summary>
    private static void MergeInto(JsonObject dst, JsonObject src)
    {
        foreach (var (key, value) in src)
        {
            if (value is JsonObject so && dst[key] is JsonObject dsto)
            {
                MergeInto(dsto, so);
            }
            else
            {
                // Values are cloned so src keeps its nodes.
                dst[key] = value?.DeepClone();
            }
        }
    }

    /// <summary>
    /// Everything Build produces: scene and lyrics text, both cut recordings, the cut times and the
    /// notes written into the header.
    /// </summary>
    public sealed class Result
    {
        public required string SceneJson;
        public required string LyricsJson;
        public required byte[] Mix;
        public required byte[] Vocal;
        /// <summary>
        /// T0Exact and T1 are seconds in the source song; MixSeconds and VocalSeconds come from the
        /// frames actually cut.
        /// </summary>
        public double T0Exact, T1, MixSeconds, VocalSeconds, LengthSeconds;
        public int Lines;
        public List<(string id, string kind, int bar, int bars)> Sections = [];
        public int ChoreoSeed;
        /// <summary>振りの決まりに使った雰囲気（choreo_by_mood のキー）。</summary>
        public string ChoreoMood = "mid";
        public string? SetOverridesTaller;
        public string ChoreoSeedSource = "";
        public string Lang = LyricLanguage.Japanese.SceneLang;
        /// <summary>並びを替えた決まりの列。空なら並びの替えなし。</summary>
        public List<string> FormationSwaps = [];
    }

    /// <summary>
    /// Each call makes a new object, one per section kind: wide shots of everyone for intro,
    /// interlude, chorus and outro, and close shots that follow the singer's face for verse and
    /// pre.
    /// </summary>
    static readonly Dictionary<string, Func<JsonObject>> Camera = new()
    {
        ["intro"] = () => new JsonObject { ["frame"] = "full_body", ["actor"] = "all" },
        ["interlude"] = () => new JsonObject { ["frame"] = "full_body", ["actor"] = "all" },
        ["verse"] = () => new JsonObject { ["frame"] = "upper_body", ["actor"] = "singer", ["follow"] = "face" },
        ["pre"] = () => new JsonObject { ["frame"] = "head", ["actor"] = "singer", ["follow"] = "face" },
        ["chorus"] = () => new JsonObject { ["frame"] = "full_body", ["actor"] = "all" },
        ["outro"] = () => new JsonObject { ["frame"] = "full_body", ["actor"] = "all" },
    };

    static readonly JsonDocumentOptions Jsonc = new()
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static readonly JsonSerializerOptions Out = new()
    {
        WriteIndented = true,
        // 曲の 歌詞 は日本語なので \u エスケープにしない。
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>出来上がったものをフォルダへ書き出す。</summary>
    public static void WriteTo(Result r, string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "song.mix.wav"), r.Mix);
        File.WriteAllBytes(Path.Combine(dir, "song.vocal.wav"), r.Vocal);
        File.WriteAllText(Path.Combine(dir, "song.lyrics.json"), r.LyricsJson);
        File.WriteAllText(Path.Combine(dir, "scene.json"), r.SceneJson);
    }
}
