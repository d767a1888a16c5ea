/*
 * Turns a song file and its lyrics into a written scene, and adds checks for walks, props and bone
 * rest positions. BringSongBuildAsync wraps BringSongBuildCoreAsync, which runs a fixed chain of
 * stages: decode to WAV, recognize the lyric lines, read the song, split it into singers and
 * sections, read the mood, then build and write the scene. Each stage reports a key through the
 * stage callback, which BringSongStageText turns into display text, and adds its elapsed time to
 * the outcome. A stage that cannot go on fills Stopped and StoppedDetail and returns, and the
 * cancel button cancels the shared _bringCts. CaptureRestPoints stores each body's bone positions
 * once in RestPointsSeen, and RestPointsJson writes them all out.
 */
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion;
using static NorroRia.Motion.Blocking;
using NorroRia.Rbfx;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>のぼり係数の経路 path を道のり s に沿ってたどり、点</summary>
    static System.Numerics.Vector2 PathPoint(System.Numerics.Vector2[] path, double s)
    {
        // Walks the segments, subtracting each length from s until s falls inside one. Example:
        // for path (0,0),(3,0),(3,4) and s=5, the first segment has d=3, so s becomes 2; the
        // second has d=4, giving t=0.5 and the point (3,2).
        for (int i = 0; i + 1 < path.Length; i++)
        {
            float d = System.Numerics.Vector2.Distance(path[i], path[i + 1]);
            // The last segment always returns, and clamping t keeps the point on the path: an s
            // past the total length gives the end point, and a negative s gives the start. A
            // zero-length segment uses t=1.
            if (s <= d || i + 2 == path.Length)
                return System.Numerics.Vector2.Lerp(path[i], path[i + 1],
                    d > 1e-6f ? (float)Math.Clamp(s / d, 0, 1) : 1f);
            s -= d;
        }
        return path[^1];
    }

    /// <summary>段 4-B の確かめ。予定の答えと、再生中の物の実際を文にする</summary>
    string BlockingAnswer(NorroRia.Motion.Blocking.Timeline tl)
    {
        // Invariant culture keeps a dot as the decimal mark whatever the user's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var parts = new List<string>();
        foreach (Walk w in tl.Segs.OfType<Walk>())
            parts.Add("道 " + w.SpeedName + " " + string.Join("→",
                w.Path.Select(p => string.Create(inv, $"({p.X:0.00},{p.Y:0.00})"))));
        // Sitting poses are read from the segments that are playing now, not from the timeline,
        // and only on layer 0.
        foreach (ScenePlayer.Segment seg in _player.Segments.Where(s => s.Layer == 0 && s.Motion.Contains("sit_desk")))
            parts.Add("手を置く姿勢 " + seg.Motion);
        foreach (Fall f in tl.Falls)
            parts.Add(string.Create(inv, $"{f.PropKey} は {f.DirName} へ {f.AngleDeg:0.0}°"));
        return string.Join("／", parts);
    }

    /// <summary>
    /// Only the first capture for each bodyId is kept. A nonzero return from the bridge counts as
    /// failure: if the body node's position can't be read, nothing is stored, and a bone whose
    /// position can't be read is left out. Positions are taken relative to the body node. Ordinal
    /// sorting gives the same bone order on every run.
    /// </summary>
    static void CaptureRestPoints(SceneAssembler sc, string bodyId)
    {
        if (RestPointsSeen.ContainsKey(bodyId)
            || RbfxBridge.NodeGetWorldPosition(sc.BodyNode, out RbfxVector3 origin) != 0)
            return;
        var pts = new SortedDictionary<string, System.Numerics.Vector3>(StringComparer.Ordinal);
        foreach ((string bone, ulong node) in sc.BoneNodes)
        {
            if (RbfxBridge.NodeGetWorldPosition(node, out RbfxVector3 p) == 0)
                pts[bone] = new System.Numerics.Vector3(p.X - origin.X, p.Y - origin.Y, p.Z - origin.Z);
        }
        RestPointsSeen[bodyId] = pts;
    }

    static string RestPointsJson()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The JSON is built by hand. The firstBody and firstBone flags put a comma before every
        // entry except the first at each level. Values are written to four decimal places.
        var sb = new StringBuilder("{\n  \"format\": \"atoi-rest-points-1\",\n  \"note\": " +
            "\"体を読んだ直後の骨の頭（rbfx の空間 cm、体のノードから）。踊りの語彙 段 4-D の組み合わせの検査\"" +
            ",\n  \"bodies\": {");
        bool firstBody = true;
        foreach ((string body, SortedDictionary<string, System.Numerics.Vector3> pts) in RestPointsSeen)
        {
            sb.Append(firstBody ? "\n" : ",\n").Append("    \"").Append(body).Append("\": {");
            firstBody = false;
            bool firstBone = true;
            foreach ((string bone, System.Numerics.Vector3 v) in pts)
            {
                sb.Append(firstBone ? "\n" : ",\n");
                sb.Append(string.Create(inv, $"      \"{bone}\": [{v.X:0.0000}, {v.Y:0.0000}, {v.Z:0.0000}]"));
                firstBone = false;
            }
            sb.Append("\n    }");
        }
        return sb.Append("\n  }\n}\n").ToString();
    }

    /// <summary>
    /// Always returns an outcome, even on cancel. Cancellation becomes Stopped "cancelled" with no
    /// scene, and any other exception is passed on to the caller.
    /// </summary>
    static async Task<BringSongOutcome> BringSongBuildAsync(string songPath, string lyricsPath, string sceneId,
        int? fromBar, int? bars, Action<string>? stage,
        IReadOnlyList<JsonObject>? cast = null, CancellationToken cancel = default)
    {
        var o = new BringSongOutcome { SceneId = sceneId };
        try
        {
            await BringSongBuildCoreAsync(o, songPath, lyricsPath, sceneId, fromBar, bars, stage, cast, cancel);
        }
        catch (OperationCanceledException)
        {
            o.Stopped = "cancelled";
            o.StoppedDetail = Str.Song_Cancelled;
            o.Scene = null;
        }
        return o;
    }

    static async Task BringSongBuildCoreAsync(BringSongOutcome o, string songPath, string lyricsPath, string sceneId,
        int? fromBar, int? bars, Action<string>? stage, IReadOnlyList<JsonObject>? cast, CancellationToken cancel)
    {
        string templ = await SceneTemplate.LoadTemplateJsonAsync("bring_song");
        // This scratch folder holds the WAV and the cut files. The finally block deletes it
        // whether the build succeeds, stops, is cancelled or throws.
        string work = Path.Combine(ShotRoot, ".bring_" + sceneId);
        try
        {
            var sw = Stopwatch.StartNew();
            stage?.Invoke("曲のファイルを読む");
            byte[] wav;
            try
            {
                wav = SongFile.ToWav16(songPath, out SongFile.Info info);
                o.File = info;
            }
            catch (SongFile.StoppedException ex)
            {
                o.Stopped = ex.Reason;
                o.StoppedDetail = ex.Message;
                return;
            }
            o.Timings.Add(("曲のファイルを読む", sw.Elapsed.TotalMilliseconds));
            Directory.CreateDirectory(work);
            string wavPath = Path.Combine(work, "song.wav");
            await File.WriteAllBytesAsync(wavPath, wav);
            LyricLanguage lang = SpeechLines.LanguageOf(lyricsPath);
            o.Detail["lang"] = lang.Code;
            // Cancellation is checked only between stages. A stage that is already running, such
            // as RunApple, gets no token and runs to its end.
            cancel.ThrowIfCancellationRequested();

            stage?.Invoke("認識の部品");
            sw.Restart();
            string component = SpeechLines.EnsureComponent(lang, Log);
            o.Timings.Add(("認識の部品", sw.Elapsed.TotalMilliseconds));
            // A non-null result means the recognizer for this language can't be used, and the
            // build stops there.
            string? unavailable = SpeechLines.Unavailable(component);
            if (unavailable != null)
            {
                o.Stopped = unavailable;
                o.StoppedDetail = Str.Song_RecognizerUnavailable(lang.AppleLocale, component);
                return;
            }
            // Passing the stage callback lets the recognizer report its own sub-stage keys, which
            // BringSongStageText also maps.
            SpeechLines.Outcome lines = SpeechLines.RunApple(wavPath, lyricsPath, Path.Combine(work, ".cut"), stage);
            foreach ((string name, double ms) in lines.Timings)
                o.Timings.Add(("行：" + name, ms));
            if (lines.Stopped != null)
            {
                o.Stopped = lines.Stopped;
                o.StoppedDetail = lines.StoppedDetail;
                return;
            }
            o.Detail["lines"] = lines.Lines.Length;
            byte[] voiceWav = lines.VoiceWav;
            cancel.ThrowIfCancellationRequested();

            stage?.Invoke("曲を読む");
            sw.Restart();
            SongReader.Result song;
            // The song is read from the WAV bytes already in memory rather than from the file
            // written above.
            using (var ms = new MemoryStream(wav))
            {
                var pcm = AudioEnvelope.ReadWav(ms);
                song = SongReader.Read(pcm.Item1, pcm.Item2, 0.3);
            }
            o.Timings.Add(("曲を読む", sw.Elapsed.TotalMilliseconds));

            stage?.Invoke("歌い手・段落");
            sw.Restart();
            LyricSections.Result secs;
            try
            {
                string lyricsText = await File.ReadAllTextAsync(lyricsPath);
                // Section splitting uses the recognized line start and end times. With no cast it
                // assumes four singers.
                secs = LyricSections.FromSong(LyricSections.Parse(lyricsText),
                    lines.Lines.Select(x => x.Start).ToList(),
                    lines.Lines.Select(x => x.End).ToList(),
                    song, cast?.Count ?? 4);
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is FormatException)
            {
                o.Stopped = "sections_failed";
                o.StoppedDetail = ex.Message;
                return;
            }
            o.Timings.Add(("歌い手・段落", sw.Elapsed.TotalMilliseconds));

            stage?.Invoke("雰囲気");
            sw.Restart();
            SongMood.Result mood = SongMood.Read(song, secs.Lines.Select(l => (l.Text, l.Start, l.End)).ToList());
            string? moodEnv = Environment.GetEnvironmentVariable("ATOI_BRING_MOOD");
            // ATOI_BRING_MOOD overrides the mood only when it is exactly calm, mid or intense. Any
            // other value falls back to the mood that was read, and both moods are recorded.
            string moodUse = moodEnv is "calm" or "mid" or "intense" ? moodEnv : mood.Mood;
            o.Timings.Add(("雰囲気", sw.Elapsed.TotalMilliseconds));
            o.Detail["mood_read"] = mood.Mood;
            o.Detail["mood"] = moodUse;
            o.Detail["mood_values"] = SongMood.Describe(mood);
            cancel.ThrowIfCancellationRequested();

            stage?.Invoke("場面");
            sw.Restart();
            // With no range given, the scene starts at bar 1 and covers every bar of the song.
            int fb = fromBar ?? 1;
            int nb = bars ?? secs.Bars;
            double castBody = 1;
            if (cast != null)
            {
                var rest = await MotionPoseTable.LoadRestPointsAsync();
                // Bodies with no rest points or no Head entry give null to CastBodyScale. Without
                // a cast the scale stays 1.
                castBody = SongScene.CastBodyScale(cast,
                    b => rest != null && rest.TryGetValue(b, out var pts) && pts.TryGetValue("Head", out var head)
                        ? (double?)head.Y
                        : null,
                    151.7223);
            }
            string title = "曲「" + Path.GetFileName(songPath) + "」"
                + (fromBar == null && bars == null ? "の全体" : "の切り出し");
            SongScene.Result scene = SongScene.Build(templ,
                LyricSections.SongJson(secs, "song.lyrics.json"),
                LyricSections.LyricsJson(secs, "S-8 の行の時刻＋LyricSections（5-52）", null),
                wav, voiceWav, fb, nb, title, moodUse,
                SongMood.Describe(mood) + (moodUse != mood.Mood ? "。ATOI_BRING_MOOD で " + moodUse + " に上書き" : ""),
                cast, castBody);
            string dir = SceneTemplate.SceneDir(sceneId);
            // The old scene folder is removed first so no stale files from an earlier build stay
            // beside the new ones.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            SongScene.WriteTo(scene, dir);
            o.Scene = scene;
            o.Timings.Add(("場面", sw.Elapsed.TotalMilliseconds));
            // Each section is written as its Item1, then "@" Item3, then "+" Item4.
            o.Detail["sections"] = scene.Sections.Select(s => $"{s.Item1}@{s.Item3}+{s.Item4}").ToList();
            o.Detail["script_lines"] = scene.Lines;
            o.Detail["length_s"] = scene.LengthSeconds;
            o.Detail["cut_from_s"] = scene.T0Exact;
            o.Detail["choreo_seed"] = scene.ChoreoSeed;
            o.Detail["choreo_seed_source"] = scene.ChoreoSeedSource;
            o.Detail["singers"] = cast?.Count ?? 4;
            o.Detail["cast_body"] = Math.Round(castBody, 4);
            o.Detail["formation_swaps"] = scene.FormationSwaps;
            // This key is added only when the scene reports a set override.
            if (scene.SetOverridesTaller != null)
                o.Detail["set_overrides_taller"] = scene.SetOverridesTaller;
        }
        finally
        {
            if (Directory.Exists(work))
                Directory.Delete(work, true);
        }
    }

    /// <summary>
    /// Maps both the top-level stage keys and the recognizer's sub-stage keys to localized text.
    /// Any unknown key is shown unchanged.
    /// </summary>
    static string BringSongStageText(string stage) => stage switch
    {
        "曲のファイルを読む" => Str.Song_StageReadFile,
        "認識の部品" => Str.Song_StageRecognizer,
        "曲を読む" => Str.Song_StageReadSong,
        "歌い手・段落" => Str.Song_StageSections,
        "雰囲気" => Str.Song_StageMood,
        "場面" => Str.Demo_TabScene,
        "認識" or "切り出しの認識" => Str.Song_StageRecognize,
        "当てる" or "分ける" or "寄せる" or "読む" or "読み" or "直す" or "包絡" => Str.Song_StageLyricTimes,
        "口の録音" => Str.Song_StageVoice,
        _ => stage,
    };

    void OnBringSongCancelClicked(object? sender, EventArgs e)
    {
        // Copying the field to a local means the checks and the Cancel act on the same source. A
        // missing or already-cancelled source makes a second press do nothing.
        var cts = _bringCts;
        if (cts is null || cts.IsCancellationRequested) return;
        Log("[BringSongUI] 中止を押した");
        BringSongCancelButton.IsEnabled = false;   // 中止を押したら、そのボタンで中止できない
        cts.Cancel();   // Task を取り消す。UI は詰まらない
    }

    /// <summary>進まないアニメの代わりの経過</summary>
    static string BringSongProgressText(string stage, double seconds) =>
        NorroRia.Localization.Str.Song_ProgressElapsed(BringSongStageText(stage), (int)seconds);

    async void OnBringSongClicked(object? sender, EventArgs e)
    {
        // Keeping the task in _uiTask lets other code find or wait on the run that is in progress.
        _uiTask = BringSongFromPickerAsync();
        await _uiTask;
    }
}
