using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

/// <summary>場面の読み上げ（speech: true の音声）を、合成結果の WAV と口形素の列に結び付ける。
/// 音声・口形素・時刻は合成で決まり、人が書くのは台本の文と人物の声だけにする。</summary>
public static class SpeechResolver
{
    public const string ResultSchema = "atoi-speech-1";
    public const string Folder = "speech";

    // 場面はコメントと末尾のカンマを許して読む。
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly Result Nothing = new(null, [], [], []);
    private static readonly JsonSerializerOptions Readable = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private const string SynthCommand = "python3 Tools/Speech/synth_speech.py <場面の scene.json>（Azure は ~/.config/atoi/venv-speech/bin/python で）";

    /// <summary>音声の読み上げか（speech: true）。</summary>
    private static bool IsSpeech(JsonObject a) => a[Folder] is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>文字列の値だけを取る（それ以外は null）。</summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>() : null;

    // ─── 本体 ──────────────────────────────

    /// <summary>場面の読み上げに合成結果を書き込む。問題があれば Json は null。</summary>
    public static Result Fill(string sceneJson, string sceneDir)
    {
        // 場面の文章に "speech" の語が無ければ、解析も結果の走査も飛ばす。
        if (!sceneJson.Contains("\"speech\"", StringComparison.Ordinal)) return Nothing;
        var node = JsonNode.Parse(sceneJson, null, ReadOptions);
        if (node?["audio"] is not JsonArray ja) return Nothing;
        var speeches = ja.OfType<JsonObject>().Where(IsSpeech).ToList();
        if (speeches.Count == 0) return Nothing;

        var problems = new List<string>();
        var applied = new List<Applied>();
        var lacking = new List<Missing>();

        // テンプレートの fields（台本の文の差し込みに使う）
        var slots = new Dictionary<string, string>(StringComparer.Ordinal);
        if (node["template"]?["fields"] is JsonObject fl)
            foreach (var (k, v) in fl)
                slots[k] = (v is JsonValue jv && jv.GetValueKind() == JsonValueKind.String) ? jv.GetValue<string>()
                    : v?.ToJsonString() ?? "";
        var actors = node["actors"] is JsonArray aj ? aj.OfType<JsonObject>().ToList() : [];

        // 合成結果を一度だけ集める（台本が大きくなっても 台本×音声 の走査にしない）
        var folder = Path.Combine(sceneDir, Folder);
        var results = ReadResults(folder, problems);

        foreach (var sp in speeches)
        {
            var id = Str(sp["id"]) ?? "";
            var label = $"読み上げの録音「{id}」";
            var at = problems.Count;

            // file と lipsync の file は合成の結果から入るので、書かれていれば問題にする
            if (Str(sp["file"]) is { Length: > 0 })
                problems.Add($"{label}：speech: true と file は一緒に書けない（file は合成の結果から入る）");
            if (sp["lipsync"] is JsonObject lx && Str(lx["file"]) is { Length: > 0 })
                problems.Add($"{label}：lipsync の file は書かない（合成の結果から入る）");

            // 台本（at は合成で決まる）
            if (sp["script"] is not JsonArray sj || sj.OfType<JsonObject>().ToList() is not { } script
                || script.Count == 0)
            {
                problems.Add($"{label}：台本の行が無い");
                continue;
            }

            // ③ 照合一式を台本から組む
            var voices = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
            var want = new List<(string Id, string Text, double? Pause)>();
            for (var i = 0; i < script.Count; i++)
            {
                var ln = script[i];
                var lid = Str(ln["id"]) ?? $"s{i + 1}";
                var at_ = $"{label} の台本「{lid}」";

                if (ln.ContainsKey("at")) problems.Add($"{at_}：at は書かない（時刻は合成で決まる）");
                var text = ScenePlayer.FillFields(Str(ln["text"]) ?? "", slots).Trim();
                if (text.Length == 0) problems.Add($"{at_}：文が空");
                // pause_s は JSON の数値だけを取る（文字列は読まない）
                double? pause = ln["pause_s"] is JsonValue pv && pv.GetValueKind() == JsonValueKind.Number
                    ? pv.GetValue<double>() : null;
                if (pause is < 0) problems.Add($"{at_}：pause_s {pause} が負");
                want.Add((lid, text, pause));

                // 人物の声：script.actor → actors[].voice（engine は voicevox・azure・kokoro）
                if (Str(ln["actor"]) is not { } actorId)
                {
                    problems.Add($"{at_}：actor が無い（誰の声かが決まらない）");
                    continue;
                }
                var actor = actors.FirstOrDefault(a => Str(a["id"]) == actorId);
                if (actor is null) { problems.Add($"{at_}：actor「{actorId}」が登場人物に無い"); continue; }
                if (actor["voice"] is not JsonObject voice)
                {
                    var m = $"人物「{actorId}」に voice が無い（{label}）";
                    if (!problems.Contains(m)) problems.Add(m);
                    continue;
                }
                var engine = Str(voice["engine"]);
                if (engine is not ("voicevox" or "kokoro" or "azure"))
                {
                    var m = $"人物「{actorId}」の voice：engine「{engine}」は無い（voicevox か azure か kokoro）";
                    if (!problems.Contains(m)) problems.Add(m);
                    continue;
                }
                // 正規化して記録する：合成器の出力物も同じ正規化を通るので、照合の左右が同じ形になる
                voices[actorId] = Audio.VoicevoxSpeech.Usable(voice);
            }
            if (problems.Count > at) continue;

            // この読み上げの id と声が一致する合成結果だけを残す
            var mine = results.Where(r =>
                Str(r.Meta["audio"]) == id && VoicesEqual(r.Meta["voices"], voices)).ToList();
            if (mine.Count == 0)
            {
                Fail($"{label}：この voice の合成結果が {Folder}/ に無い（{Describe(voices)}）。合成する：{SynthCommand}", ref problems, ref lacking, id, voices);
                continue;
            }
            // その中から台本の文が一致するものを選ぶ
            var theirs = mine.FirstOrDefault(r => SameLines(r.Meta, want));
            if (theirs == null)
            {
                Fail($"{label}：合成結果の文が場面の文と違う（{Path.GetFileName(mine[0].Path)}）。文を直した後は合成し直す：{SynthCommand}", ref problems, ref lacking, id, voices);
                continue;
            }

            // ④ 取り込む（file と、無ければ lipsync の場を作る）
            var meta = theirs.Meta;
            var wav = Str(meta["wav"]);
            var vis = Str(meta["visemes"]);
            var dir = Path.GetDirectoryName(theirs.Path)!;
            if (wav is not { Length: > 0 } || !File.Exists(Path.Combine(dir, wav)))
            {
                Fail($"{label}：合成結果の WAV が無い（{wav}）", ref problems, ref lacking, id, voices);
                continue;
            }
            if (vis is not { Length: > 0 } || !File.Exists(Path.Combine(dir, vis)))
            {
                Fail($"{label}：合成結果の口形素の列が無い（{vis}）", ref problems, ref lacking, id, voices);
                continue;
            }
            sp["file"] = $"{Folder}/{wav}";
            var lip = sp["lipsync"] as JsonObject;
            if (lip is null) sp["lipsync"] = lip = new JsonObject { ["mode"] = "visemes" };
            if (Str(lip["mode"]) == "visemes") lip["file"] = $"{Folder}/{vis}";
            // lipsync.script が無ければ、この読み上げの id を入れる
            if (!lip.ContainsKey("script")) lip["script"] = id;

            // ⑤ 台本の各行へ at と end、markers に end（無ければ）を足す
            var lines = meta["lines"]!.AsArray();
            var total = 0.0;
            for (var i = 0; i < script.Count; i++)
            {
                script[i]["at"] = lines[i]["at"]!.GetValue<double>();
                total = lines[i]["end"]!.GetValue<double>();
                script[i]["end"] = total;
            }
            if (sp["markers"] is not JsonObject mk) sp["markers"] = mk = new JsonObject();
            if (!mk.ContainsKey("end")) mk["end"] = total;

            applied.Add(new Applied(id, sp["file"]!.GetValue<string>(),
                lip["file"]?.GetValue<string>() ?? "", Str(meta["credit"]) ?? "",
                Str(meta["engine_version"]) ?? "", meta["duration_s"]?.GetValue<double>() ?? 0, script.Count));
        }

        return new Result(problems.Count == 0 ? node.ToJsonString() : null, problems, applied, lacking);
    }

    /// <summary>問題を記録し、合成結果の不足としても数える（声の engine を添える）。</summary>
    private static void Fail(string problem, ref List<string> problems, ref List<Missing> lacking,
        string id, SortedDictionary<string, JsonNode?> voices)
    {
        problems.Add(problem);
        lacking.Add(new Missing(id, voices.Values.Select(v => Str(v!["engine"]) ?? "").Distinct().ToList()));
    }

    /// <summary>合成結果の *.speech.json を読み、schema と lines の揃った物を候補にする。</summary>
    private static List<Candidate> ReadResults(string folder, List<string> problems)
    {
        var results = new List<Candidate>();
        if (!Directory.Exists(folder)) return results; // 無いだけ。足りなければ個々が「無い」と言う
        foreach (var f in Directory.EnumerateFiles(folder, "*.speech.json")
                                   .OrderBy(x => x, StringComparer.Ordinal))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(f)) is not JsonObject m
                    || Str(m["schema"]) != ResultSchema || m["lines"] is not JsonArray) continue;
                results.Add(new Candidate(m, f));
            }
            catch (Exception x) when (x is JsonException or IOException)
            { problems.Add($"合成結果 {Path.GetFileName(f)} を読めない: {x.Message}"); }
        }
        return results;
    }

    /// <summary>照合：結果に記録された台本と場面に記録された台本が同じか（順序つき・id と text と pause_s）。</summary>
    private static bool SameLines(JsonObject meta, List<(string Id, string Text, double? Pause)> want)
    {
        var lines = meta["lines"]!.AsArray();
        if (lines.Count != want.Count) return false;
        for (var i = 0; i < want.Count; i++)
        {
            if (lines[i] is not JsonObject l
                || Str(l["id"]) != want[i].Id || Str(l["text"]) != want[i].Text) return false;
            if (l["pause_s"]?.GetValue<double>() != want[i].Pause) return false;
        }
        return true;
    }

    /// <summary>照合：結果の voices が正規化済みの今の声と同じか（キー集合も値も。JSON のツリー等値）。</summary>
    private static bool VoicesEqual(JsonNode? stored, SortedDictionary<string, JsonNode?> voices)
    {
        if (stored is not JsonObject o || o.Count != voices.Count) return false;
        foreach (var (k, v) in voices)
            if (!o.TryGetPropertyValue(k, out var sv) || !NodeEquals(sv, v)) return false;
        return true;
    }

    private static bool NodeEquals(JsonNode? a, JsonNode? b)
    {
        if (a is null || b is null) return a is null && b is null;
        if (a is JsonObject oa)
        {
            if (b is not JsonObject bo || oa.Count != bo.Count) return false;
            foreach (var (k, v) in oa)
                if (!bo.TryGetPropertyValue(k, out var w) || !NodeEquals(v, w)) return false;
            return true;
        }
        if (a is JsonArray ao)
        {
            if (b is not JsonArray bao || ao.Count != bao.Count) return false;
            for (var i = 0; i < ao.Count; i++) if (!NodeEquals(ao[i], bao[i])) return false;
            return true;
        }
        // 数値は表記を問わず値で比べる（110 と 110.0 を同じとみなす）
        if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
            return a.GetValue<double>() == b.GetValue<double>();
        return a.GetValueKind() == b.GetValueKind() && a.ToJsonString() == b.ToJsonString();
    }

    private static string Describe(SortedDictionary<string, JsonNode?> voices)
        => string.Join("・", voices.Select(v => $"{v.Key}={v.Value!.ToJsonString(Readable)}"));

    /// <summary>Fill が書き足した物（file・lipsync の file と script・台本の at と end・markers の end）を、
    /// 元の場面に無かった分だけ取り除く。</summary>
    public static void Unfill(JsonObject root, string originalJson)
    {
        // 元の文章に "speech" の語が無ければ巻き戻す物も無いので、木を作らずに帰る（Fill と同じ前段）。
        if (!originalJson.Contains("\"speech\"", StringComparison.Ordinal)) return;
        var orig = JsonNode.Parse(originalJson, null, ReadOptions);
        if (root["audio"] is not JsonArray now) return;
        if (orig?["audio"] is not JsonArray was) return;
        foreach (var sp in now.OfType<JsonObject>())
        {
            var id = Str(sp["id"]);
            var was_ = was.OfType<JsonObject>().FirstOrDefault(x => Str(x["id"]) == id);
            if (was_ is null || !IsSpeech(was_)) continue; // 元が読み上げでない物は触らない

            sp.Remove("file");
            if (sp["script"] is JsonArray sa) foreach (var ln in sa.OfType<JsonObject>())
            { ln.Remove("at"); ln.Remove("end"); }
            if (was_["lipsync"] is JsonObject lw)
            {
                if (sp["lipsync"] is JsonObject lp)
                { lp.Remove("file"); if (!lw.ContainsKey("script")) lp.Remove("script"); }
            }
            else sp.Remove("lipsync");
            // markers の end は、元に無かった時だけ取り除く
            if (was_["markers"] is not JsonObject um || !um.ContainsKey("end"))
                if (sp["markers"] is JsonObject lm) { lm.Remove("end"); if (lm.Count == 0) sp.Remove("markers"); }
        }
    }

    public sealed record Applied(string AudioId, string Wav, string Visemes, string Credit, string EngineVersion,
        double DurationSeconds, int Lines);

    public sealed record Missing(string AudioId, IReadOnlyList<string> Engines);

    public sealed record Result(string? Json, IReadOnlyList<string> Problems,
        IReadOnlyList<SpeechResolver.Applied> Applied, IReadOnlyList<Missing> Lacking)
    {
        /// <summary>問題がどれも合成結果の不足だけか。</summary>
        public bool OnlyLacking => Lacking.Count > 0 && Problems.Count == Lacking.Count;
    }

    private sealed record Candidate(JsonObject Meta, string Path);
}
