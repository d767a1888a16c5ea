/*
 * Turns a per-frame loudness envelope in dB and a list of sentence texts into sentence start
 * times, a voice end time and notes for the user, and writes or removes those times in scene JSON.
 * Align smooths the envelope and derives a noise floor, a speech level and a threshold. It then
 * finds the sounding runs and the quiet pauses between them, and either picks n−1 pauses (by
 * length, or through PickByRate's pace-balancing search) or splits the span by character counts.
 * Its local StartEdge and EndEdge read the smoothed array and the edge limits that Align computes
 * first. FillSceneJson passes each track's recording and template-expanded texts through Align,
 * and Unfill removes only what FillSceneJson would have added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorroRia.Motion;

/// <summary>本文と録音の音量から、文ごとの開始秒と声の終わりを推定する。</summary>
/// <remarks>録音の音量（dB）の並びから間を拾い、文の数に合う間を選んで各文の頭を決める。
/// 間が足りなければ文字数の比で割り、その旨を注意として返す。</remarks>
public static class ScriptAligner
{
    /// <summary>直近の Align で見つけた音の塊ごとの、ピークと声の高さの差（dB）。</summary>
    [ThreadStatic] public static double[]? PhrasePeaks;

    /// <summary>声と雑音の高さが近い録音にかける戒め（これより近いと閾値が本文について無言になる）。</summary>
    /// <remarks>閾値は「声−20dB」と「雑音＋8dB」の高い方で決まるため、声と雑音の差が小さいと間を見分けにくくなる。</remarks>
    public const double MinSpeechToNoiseDb = 15.0;

    /// <summary>
    /// rmsDb frames are taken to be hopSeconds apart, and Starts holds one time in seconds per
    /// text.
    /// </summary>
    public static Result Align(
        IReadOnlyList<float> rmsDb, double hopSeconds, IReadOnlyList<string> texts,
        Options? options = null)
    {
        var o = options ?? Options.Default;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var n = texts.Count;
        var notes = new List<Note>();
        void AddNote(NoteKind kind, params string[] args) => notes.Add(new Note(kind, args));

        // 真ん中の高さでならす。音一つが境目を作ったり消したりしないように。
        var medianHalf = Math.Max(0, (o.MedianFrames - 1) / 2);
        var db = new float[rmsDb.Count];
        var frame = new List<float>(2 * medianHalf + 1);
        // Each frame becomes the median of the frames within medianHalf on either side; with
        // MedianFrames 7 that is i−3 to i+3, clipped at the array ends.
        for (var i = 0; i < db.Length; i++)
        {
            frame.Clear();
            for (var j = Math.Max(0, i - medianHalf); j <= Math.Min(db.Length - 1, i + medianHalf); j++)
            {
                frame.Add(rmsDb[j]);
            }

            // For a clipped window of even length this takes the upper middle value; with
            // MedianFrames of 1 or less, db simply copies rmsDb.
            frame.Sort();
            db[i] = frame[frame.Count / 2];
        }

        // 雑音の床（下から 1 割）と声の高さ（最大から 30dB 以内の音の上から 5%）。
        var sorted = db.OrderBy(v => v).ToArray();
        // The floor is the 10th-percentile frame, so 1000 frames give sorted[100]; an empty
        // envelope falls back to −120 dB.
        var floor = sorted.Length != 0 ? sorted[sorted.Length / 10] : -120.0;
        var maxDb = sorted.Length != 0 ? sorted[^1] : -120.0;
        // Taking the 95th percentile of frames within 30 dB of the loudest keeps long quiet
        // stretches from pulling the speech level down; 200 such frames give loud[190].
        var loud = sorted.Where(v => v > maxDb - 30.0).ToArray();
        var speech = loud.Length != 0 ? loud[Math.Min(loud.Length - 1, (int)(loud.Length * 0.95))] : maxDb;

        // 閾値は指定があればそれ、なければ「声から下」と「床から上」の高い方。
        var thresholdDb = o.ThresholdDb
            ?? Math.Max(speech - o.BelowCeilingDb, floor + o.AboveFloorDb);
        // Example: speech −20 and floor −60 give max(−40, −52) = −40 dB. Noisy is raised only for
        // a derived threshold.
        if (o.ThresholdDb == null && speech - floor < MinSpeechToNoiseDb)
        {
            AddNote(NoteKind.Noisy,
                speech.ToString("0", inv), floor.ToString("0", inv), (speech - floor).ToString("0", inv));
        }

        // Later passes only clear these marks and never set new ones.
        var above = db.Select(v => v >= thresholdDb).ToArray();

        // 短すぎる音の塊は声とみなさない。
        var philMin = (int)Math.Round(o.MinSoundSeconds / hopSeconds);
        // With the default MinSoundSeconds of 0, philMin is 0 and this pass is skipped; a value of
        // 1 is skipped too, since every run is at least one frame long.
        if (philMin > 1)
        {
            for (var i = 0; i < above.Length;)
            {
                if (!above[i])
                {
                    i++;
                    continue;
                }

                var a = i;
                while (i < above.Length && above[i])
                {
                    i++;
                }

                if (i - a < philMin)
                {
                    for (var j = a; j < i; j++)
                    {
                        above[j] = false;
                    }
                }
            }
        }

        // Minimum pause length in frames: 0.20 s at a 0.01 s hop gives 20. The tiny subtraction
        // stops a quotient left slightly above a whole number by floating-point error from adding
        // a frame.
        var gap = Math.Max(1, (int)Math.Ceiling(o.MinPauseSeconds / hopSeconds - 1e-9));

        // 間を挟まずにつながる音の塊ごとにピークを見て、声より十分低い塊は声から外す。
        var runs = new List<(int a, int b, double peak)>();
        for (var i = 0; i < above.Length; i++)
        {
            if (!above[i])
            {
                continue;
            }

            int a = i, b = i + 1;
            var peak = db[i];
            // A run absorbs later voiced frames while the quiet since its current end b is shorter
            // than gap frames, so dips shorter than a pause do not split a phrase.
            for (var j = i + 1; j < above.Length && j - b < gap; j++)
            {
                if (above[j])
                {
                    b = j + 1;
                    peak = Math.Max(peak, db[j]);
                }
            }

            runs.Add((a, b, peak));
            // Resuming at b − 1 makes the loop's increment land on b, so no frame joins two runs.
            i = b - 1;
        }

        foreach (var (a, b, peak) in runs)
        {
            // Example: speech −20 with the default 6 dB clears a run whose peak is −28.
            if (peak < speech - o.PhrasePeakBelowSpeechDb)
            {
                for (var j = a; j < b; j++)
                {
                    above[j] = false;
                }
            }
        }

        PhrasePeaks = runs.Select(p => p.peak - speech).ToArray();
        var first = Array.IndexOf(above, true);
        var last = Array.LastIndexOf(above, true);
        // The empty-text return comes after PhrasePeaks is set, so that field still describes this
        // recording.
        if (n == 0)
        {
            return new Result(Array.Empty<double>(), 0, 0, Array.Empty<Pause>(), Array.Empty<Pause>(), false, notes);
        }

        if (first < 0)
        {
            AddNote(NoteKind.Silent, $"{thresholdDb:0}");
            // All starts and End are 0 here, and ByRatio is true.
            return new Result(new double[n], 0, 0, Array.Empty<Pause>(), Array.Empty<Pause>(), true, notes,
                0, null, thresholdDb, speech, floor);
        }

        // 最初の声から最後の声までのあいだで、閾値より下が十分続いた所を間として拾う。
        var gapRun = Math.Max(1, (int)Math.Ceiling(o.MinPauseSeconds / hopSeconds - 1e-9));
        // Because first and last are voiced, every quiet stretch found here ends at a voiced
        // frame, whose index becomes the pause end; with gapRun 20, a 19-frame dip is not a pause.
        var runsChosen = new List<(int a, int b)>();
        for (var i = first; i <= last;)
        {
            if (above[i])
            {
                i++;
                continue;
            }

            var a = i;
            while (i <= last && !above[i])
            {
                i++;
            }

            if (i - a >= gapRun)
            {
                runsChosen.Add((a, i));
            }
        }

        // Frame indices times hop: frames 150 to 180 at 0.01 s become 1.50 to 1.80 s.
        var pauses = runsChosen.Select(r => new Pause(r.a * hopSeconds, r.b * hopSeconds)).ToList();

        // 文の頭を探す谷の高さ：間と前後の無音の中央値に余裕を足し、閾値から下げ過ぎない。
        var belowVals = new List<float>();
        foreach (var (a, b) in runsChosen)
            for (var i = a; i < b; i++)
                belowVals.Add(db[i]);
        for (var i = 0; i < first; i++) belowVals.Add(db[i]);
        for (var i = last + 1; i < db.Length; i++) belowVals.Add(db[i]);
        // With no quiet frames at all, negative infinity makes edgeDb fall back to threshold −
        // EdgeDropDb.
        var trailingFloor = belowVals.Count > 0
            ? belowVals.OrderBy(v => v).ElementAt(belowVals.Count / 2)
            : double.NegativeInfinity;

        // Example: threshold −40 and a quiet median of −58 give max(−55, −52) = −52, capped at
        // −40, so edges can reach into softer onsets and tails.
        var edgeDb = Math.Min(thresholdDb, Math.Max(thresholdDb - o.EdgeDropDb, trailingFloor + o.EdgeFloorMarginDb));
        // With the defaults and a 0.01 s hop, an edge moves at most 25 frames and a burst may lie
        // up to 6 frames away.
        var maxEdge = (int)Math.Round(o.EdgeMaxSeconds / hopSeconds);
        var burstGap = (int)Math.Round(o.EdgeBurstGapSeconds / hopSeconds);

        // 最初の声の頭と最後の声の末を、谷の高さまで広げる。
        var firstEnd = StartEdge(first, 0) * hopSeconds;
        // EndEdge returns the last frame at edge level, and +1 turns it into the time just after
        // that frame.
        var end = (EndEdge(last, db.Length) + 1) * hopSeconds;
        var starts = new double[n];
        starts[0] = firstEnd;
        // With a single text, n − 1 is 0, so the pause path runs with nothing to choose.
        var byRatio = pauses.Count < n - 1;
        var chosenPauses = new List<Pause>();

        // 間が足りれば文の数だけ選び、足りなければ文字数の比で割る。
        if (!byRatio)
        {
            // Without rate weighting, the n − 1 longest pauses are taken, with ties going to the
            // earlier one, and then put back into time order so that sentence k gets the k-th
            // boundary.
            var order = o.RateWeight > 0
                ? PickByRate(runsChosen, texts, firstEnd, end, hopSeconds, o)
                : runsChosen.Select((r, i) => (r, i))
                    .OrderByDescending(x => x.r.b - x.r.a).ThenBy(x => x.i)
                    .Take(n - 1).OrderBy(x => x.i).Select(x => x.i).ToList();
            for (var k = 1; k < n; k++)
            {
                var (a2, b2) = runsChosen[order[k - 1]];
                // A start walks back from the pause's end over onset frames, but never past the
                // pause's middle frame, so it cannot reach into the previous sentence.
                starts[k] = StartEdge(b2, (a2 + b2) / 2) * hopSeconds;
                chosenPauses.Add(pauses[order[k - 1]]);
            }
        }
        else
        {
            // Each count is at least 1, so an empty text still gets a share and totalChars is
            // never 0.
            var chars = texts.Select(CountChars).Select(c => (double)Math.Max(1, c)).ToArray();
            var totalChars = chars.Sum();
            var acc = 0.0;
            for (var k = 1; k < n; k++)
            {
                acc += chars[k - 1];
                // Example: counts 10 and 30 with firstEnd 1.0 and end 5.0 give starts[1] = 1.0 +
                // 4.0 × 10 / 40 = 2.0.
                starts[k] = firstEnd + (end - firstEnd) * acc / totalChars;
            }
            AddNote(NoteKind.FewPauses,
                $"{o.MinPauseSeconds:0.##}", $"{pauses.Count}" , $"{n}", $"{n - 1}");
        }

        // 文の速さが他と大きく違うのは、区切りを取り違えているしるし。
        var secondsPerChar = new double[n];
        for (var i = 0; i < n; i++)
        {
            var len = i + 1 < n ? starts[i + 1] : end;
            secondsPerChar[i] = (len - starts[i]) / Math.Max(1, CountChars(texts[i]));
        }

        if (!byRatio && n >= 3)
        {
            // ElementAt(n / 2) takes the upper middle for even n. A ratio split gives every
            // sentence the same pace, so only pause-chosen splits are checked.
            var median = secondsPerChar.OrderBy(v => v).ElementAt(n / 2);
            for (var i = 0; i < n; i++)
            {
                if (secondsPerChar[i] < median * 0.5 || secondsPerChar[i] > median * 2.0)
                {
                    AddNote(NoteKind.UnevenPace,
                        (i + 1).ToString(inv), secondsPerChar[i].ToString("0.000", inv), median.ToString("0.000", inv));
                }
            }
        }

        return new Result(starts, end, firstEnd, pauses, chosenPauses, byRatio, notes,
            edgeDb, secondsPerChar, thresholdDb, speech, floor);

        // 声の頭を、谷の高さを越えている間だけ maxEdge まで前へ遡る。
        // 手前 burstGap 以内に谷を越える音があれば、その音の頭まで続けて遡る。
        int StartEdge(int f, int lo)
        {
            // b is the earliest frame the start may reach: whichever is later of lo and maxEdge
            // frames back. This first walk reads the smoothed db.
            var a = f;
            var b = Math.Max(lo, f - maxEdge);
            while (a - 1 >= b && db[a - 1] >= edgeDb)
            {
                a--;
            }

            // The burst pass reads raw rmsDb, so a short onset that the median smoothed away still
            // pulls the start back. It repeats while each further burst lies within burstGap quiet
            // frames and not before b.
            while (burstGap > 0)
            {
                var c = a - 1;
                while (c >= b && a - 1 - c < burstGap && rmsDb[c] < edgeDb)
                {
                    c--;
                }

                // The pass stops once the search leaves the allowed range, or after burstGap quiet
                // frames with nothing at edge level.
                if (c < b || rmsDb[c] < edgeDb)
                {
                    break;
                }

                a = c;
                while (a - 1 >= b && rmsDb[a - 1] >= edgeDb)
                {
                    a--;
                }
            }

            return a;
        }

        // 声の末を、谷の高さを越えている間だけ maxEdge まで後ろへ延ばす。
        int EndEdge(int f, int hi)
        {
            // Moves forward on db at most maxEdge − 1 frames and never reaches hi. The end gets no
            // burst pass.
            var a = f;
            var b = Math.Min(hi, f + maxEdge);
            while (a + 1 < b && db[a + 1] >= edgeDb)
            {
                a++;
            }

            return a;
        }
    }

    /// <summary>候補の間から文の数−1 個を、文字あたりの速さがそろうように選ぶ。</summary>
    /// <remarks>長い間ほど得点が高く、区切ったときの文の速さが全体の平均から外れるほど減点する。
    /// 動的計画法で最も得点の高い組を求め、選んだ間の番号を並び順で返す。</remarks>
    private static List<int> PickByRate(
        List<(int a, int b)> runs, IReadOnlyList<string> texts,
        double first, double end, double hop, Options o)
    {
        // Align calls this only when there are at least n − 1 runs, so some increasing chain
        // exists and argmax is found. Scoring uses pause ends as boundaries, not the starts
        // refined later.
        var n = texts.Count;
        var m = runs.Count;
        if (n <= 1)
        {
            return new List<int>();
        }

        var chars = texts.Select(t => (double)Math.Max(1, CountChars(t))).ToArray();
        // rate is the average number of seconds per character over the voiced span, floored at
        // 0.001 to keep the log finite.
        var rate = Math.Max(0.001, (end - first) / chars.Sum());
        double Score(int j, double from, double to)
        {
            // Fast and slow are penalised alike: a pace twice or half the average costs 8 × 0.693²
            // ≈ 3.84 with the default weight.
            var r = Math.Log(Math.Max(0.001, to - from) / chars[j] / rate);
            return o.RateWeight * r * r;
        }

        // A 0.2 s pause scores 1, and about 0.54 s scores 2.
        double ScoreRun(int j) => Math.Log(Math.Max(1.0, (runs[j].b - runs[j].a) * hop / o.MinPauseSeconds)) + 1.0;
        double RunEnd(int j) => runs[j].b * hop;

        // best[a, b] is the top score when run b closes sentence a − 1, and row 0 stays unused.
        // link stores the run picked for the previous boundary.
        var best = new double[n, m];
        var link = new int[n, m];
        for (var a = 0; a < n; a++)
            for (var b = 0; b < m; b++)
                best[a, b] = double.NegativeInfinity;

        for (var k = 0; k < m; k++)
        {
            best[1, k] = ScoreRun(k) - Score(0, first, RunEnd(k));
            link[1, k] = -1;
        }

        for (var a = 2; a < n; a++)
        {
            for (var b = 0; b < m; b++)
            {
                // Only earlier runs may precede run b, which keeps the boundaries in time order;
                // unreachable states stay at negative infinity.
                for (var c = 0; c < b; c++)
                {
                    if (double.IsNegativeInfinity(best[a - 1, c]))
                    {
                        continue;
                    }
                    var v = best[a - 1, c] + ScoreRun(b) - Score(a - 1, RunEnd(c), RunEnd(b));
                    if (v > best[a, b])
                    {
                        best[a, b] = v;
                        link[a, b] = c;
                    }
                }
            }
        }

        var argmax = -1;
        var top = double.NegativeInfinity;
        for (var b = 0; b < m; b++)
        {
            if (double.IsNegativeInfinity(best[n - 1, b]))
            {
                continue;
            }
            // The last sentence has no closing run, so its penalty up to End is added here.
            var total = best[n - 1, b] - Score(n - 1, RunEnd(b), end);
            if (total > top)
            {
                top = total;
                argmax = b;
            }
        }

        var idx = new List<int>();
        // Backtracking follows link from row n − 1 down to row 1; reversing the list gives time
        // order.
        for (int ai = n - 1, k = argmax; ai >= 1; ai--)
        {
            idx.Add(k);
            k = link[ai, k];
        }
        idx.Reverse();
        return idx;
    }

    /// <summary>空白・句読点・記号を除いた文字数。</summary>
    public static int CountChars(string text) => text.Count(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c) && !char.IsSymbol(c));

    /// <summary>台本 JSON の枠（{id, audio:[{at, markers:{end}}]}）を、script の at（と枠にない markers.end）で埋める。</summary>
    /// <remarks>本文の {field} は template.fields の値に置き換えてから文字数を数える。
    /// at が一つでも置かれた script は触らない。</remarks>
    public static (string? Json, IReadOnlyList<(string Id, Result R)> Results) FillSceneJson(
        string sceneJson, Func<string, IReadOnlyList<float>?> rmsDbOf, Options? options = null)
    {
        var results = new List<(string, Result)>();
        var root = JsonNode.Parse(sceneJson, null, new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (root?["audio"] is not JsonArray tracks)
        {
            return (null, results);
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root["template"]?["fields"] is JsonObject initFields)
        {
            foreach (var (bk, bv) in initFields)
            {
                // Non-string values use their JSON text, so 3 becomes "3", and a null value
                // becomes empty.
                fields[bk] = bv is { } v && v.GetValueKind() == JsonValueKind.String
                    ? v.GetValue<string>() : bv?.ToJsonString() ?? "";
            }
        }

        foreach (var track in tracks.OfType<JsonObject>())
        {
            if (track["script"] is not JsonArray script || script.Count == 0)
            {
                continue;
            }

            // Only object entries count, so texts, starts and the written at values line up by
            // position among them.
            var lines = script.OfType<JsonObject>().ToList();
            // 手で at を置いた台本は触らない。
            if (lines.Any(l => l.ContainsKey("at")))
            {
                continue;
            }

            // This id, or empty text when absent, is both the key given to rmsDbOf and the id
            // reported with the result.
            var ids = track["id"]?.GetValue<string>() ?? "";
            var env = rmsDbOf(ids);
            if (env == null)
            {
                continue; // no recording to align to yet
            }

            // An unknown {name} keeps its braces and is counted as written.
            var texts = lines
                .Select(l => Regex.Replace(l["text"]?.GetValue<string>() ?? "", @"\{([^{}\s]+)\}",
                    m => fields.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value))
                .ToList();
            // The fixed 0.01 hop means rmsDbOf's envelope is read as 10 ms frames.
            var result = Align(env, 0.01, texts, options);
            for (var i = 0; i < lines.Count; i++)
            {
                lines[i]["at"] = Math.Round(result.Starts[i], 2);
            }
            if (track["markers"] is not JsonObject markers)
            {
                track["markers"] = markers = new JsonObject();
            }
            if (!markers.ContainsKey("end"))
            {
                markers["end"] = Math.Round(result.End, 2);
            }
            results.Add((ids, result));
        }
        // Null JSON means that no track was filled.
        return (results.Count > 0 ? root.ToJsonString() : null, results);
    }

    /// <summary>FillSceneJson が書いた at／markers.end を、元の JSON に無かった分だけ消す。</summary>
    public static void Unfill(JsonObject root, string originalJson)
    {
        // Uses the same comment and trailing-comma leniency as FillSceneJson, so both accept the
        // same input.
        var original = JsonNode.Parse(originalJson, null, new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        if (root["audio"] is not JsonArray tracks || original?["audio"] is not JsonArray pasTracks)
        {
            return;
        }

        foreach (var track in tracks.OfType<JsonObject>())
        {
            var id = track["id"]?.GetValue<string>();
            // Tracks are matched by id, and a track with no original match is skipped.
            var pasTrack = pasTracks.OfType<JsonObject>()
                .FirstOrDefault(x => x["id"]?.GetValue<string>() == id);

            // Together with the at check, this mirrors FillSceneJson's skip rules, so only tracks
            // it would have filled are touched.
            if (pasTrack?["script"] is not JsonArray pasScript || pasScript.Count == 0)
            {
                continue;
            }
            if (pasScript.OfType<JsonObject>().Any(l => l.ContainsKey("at")))
            {
                continue; // wasn't generated — nothing to unfill
            }

            if (track["script"] is JsonArray script)
            {
                foreach (var line in script.OfType<JsonObject>())
                {
                    line.Remove("at");
                }
            }

            // 元から書かれていた end は残す。
            if (pasTrack["markers"] is JsonObject pasMarkers && pasMarkers.ContainsKey("end"))
            {
                continue;
            }

            if (track["markers"] is JsonObject m)
            {
                m.Remove("end");
                // A markers object that ends up empty is removed as well.
                if (m.Count == 0)
                {
                    track.Remove("markers");
                }
            }
        }
    }

    /// <summary>結果を一行の説明にする。</summary>
    public static string Describe(Result r, IReadOnlyList<string>? ids = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Where ids is missing or too short, starts are labelled s1, s2 and so on.
        var starts = string.Join("・", r.Starts.Select((s, i) =>
            $"{(ids != null && i < ids.Count ? ids[i] : $"s{i + 1}")}={s.ToString("0.00", inv)}"));
        var how = r.ByRatio
            ? "選べず文字数の比で割った"
            : $"長い {r.Chosen.Count} 個を選んだ：" + string.Join("・", r.Chosen.Select(p => string.Format(inv, "{0:0.00}〜{1:0.00}", p.Start, p.End)));
        // Placeholders follow the argument order, not the reading order: {4} to {6} are the
        // threshold, speech and noise levels. Notes use Note.ToString.
        return string.Format(inv, "{0}・end={1:0.00}（閾値 {4:0.0}dBFS＝声 {5:0.0}・雑音 {6:0.0}、間 {2} 個から{3}）",
                   starts, r.End, r.Pauses.Count, how, r.ThresholdDb, r.SpeechDb, r.NoiseDb)
             + (r.Notes.Count > 0 ? "／" + string.Join("／", r.Notes) : "");
    }

    /// <summary>合わせ方の設定。ThresholdDb が null なら録音の床と声の高さから決める。</summary>
    public sealed record Options(
        double? ThresholdDb = null,
        double MinPauseSeconds = 0.20,
        double BelowCeilingDb = 20.0,
        double AboveFloorDb = 8.0,
        double EdgeDropDb = 15.0,
        double EdgeFloorMarginDb = 6.0,
        double EdgeMaxSeconds = 0.25,
        double EdgeBurstGapSeconds = 0.06,
        int MedianFrames = 7,
        double MinSoundSeconds = 0.0,
        double PhrasePeakBelowSpeechDb = 6.0,
        double RateWeight = 8.0)
    {
        /// <summary>
        /// Align uses this when it is given no options.
        /// </summary>
        public static readonly Options Default = new();
    }

    /// <summary>合わせた結果。SecondsPerChar[i] は「次の文の開始（最後の文は End）− 文 i の開始」を文字数で割った値。</summary>
    public sealed record Result(
        double[] Starts,
        double End,
        double FirstSound,
        IReadOnlyList<Pause> Pauses,
        IReadOnlyList<Pause> Chosen,
        bool ByRatio,
        IReadOnlyList<Note> Notes,
        double EdgeDb = 0,
        double[]? SecondsPerChar = null,
        double ThresholdDb = 0, double SpeechDb = 0, double NoiseDb = 0);

    /// <summary>閾値より下が続いた区間（秒）。</summary>
    public readonly record struct Pause(double Start, double End)
    {
        public double Length => End - Start;
    }

    /// <summary>利用者に見せる注意。</summary>
    public sealed record Note(NoteKind Kind, string[] Args)
    {
        /// <summary>
        /// Args fill the placeholders in the order each AddNote call passes them, and UnevenPace is
        /// the fallback arm.
        /// </summary>
        public override string ToString() => string.Format(Kind switch
        {
            NoteKind.Noisy => "声 {0} dBFS と雑音 {1} dBFS の差が {2} dB しかなく、文の間を見分けにくい（マイクに近づくか静かな所で録り直す）",
            NoteKind.Silent => "録音に {0} dBFS 以上の音が無い（無音の録音）。文は 0 秒にそろえた",
            NoteKind.FewPauses => "{0} 秒以上の間が {1} 個で、文 {2} つに足りない（{3} 個要る）。文字数の比で割った（目印は目安）",
            _ => "{0} 番目の文の速さ {1} 秒／字が他（真ん中 {2}）から外れている（区切りを取り違えている恐れ）",
        }, Args);
    }

    /// <summary>
    /// Picks the message template in Note.ToString.
    /// </summary>
    public enum NoteKind { Noisy, Silent, FewPauses, UnevenPace }
}
