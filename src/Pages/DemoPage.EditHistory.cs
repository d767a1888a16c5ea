/*
 * Edits the open scene through an undo/redo history, writes each accepted generation to the scene
 * file, runs a self-check of editing, and builds the spoken-line timing controls. MoveEditAsync
 * steps the history and hands the JSON to AdoptEditedJsonAsync. Only if no problems come back does
 * it call WriteEditedSceneFile, which turns the JSON back into file form through EditedFileJson.
 * EditCheckAsync copies a template into a fresh scene folder, applies ten edits, undoes and redoes
 * past both ends, then tries eight edits that must be rejected, both through the edit calls and as
 * standalone scene files, and writes TSV tables and logs. The methods share _editHistory,
 * _editHistorySceneId, _openSceneId, _openSceneJson and _openSceneRawJson.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private async Task<EditOutcome> MoveEditAsync(int delta)
    {
        // Refusals carry this all-zero timing, so every outcome can be written as a table row the
        // same way.
        var timing = new EditTiming(0, 0, 0, 0, 0, 0);
        // A history bound to another scene is treated like no history, so undo never crosses
        // scenes after a different scene is opened.
        if (_editHistory is null || _editHistorySceneId != _openSceneId)
            return new EditOutcome(false, Str.Edit_RefuseNoHistory, [], timing);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string? json = _editHistory.Move(delta);
        // A null result means there is no generation in that direction. A negative delta reports
        // "no earlier" and any other delta reports "no later".
        if (json is null)
            return new EditOutcome(false,
                delta < 0 ? Str.Edit_RefuseNoEarlier : Str.Edit_RefuseNoLater, [], timing);
        // OpMs covers only the history step and is taken before adoption starts.
        double opMs = sw.Elapsed.TotalMilliseconds;
        var (problems, timing2) = await AdoptEditedJsonAsync(json);
        // The adoption timings are kept and only OpMs is overwritten with the history step time.
        timing = timing2 with { OpMs = opMs };
        if (problems.Count > 0)
        {
            // Stepping back by the opposite delta returns the history to the generation it had
            // before this call. No file is written on this path.
            _editHistory.Move(-delta);
            return new EditOutcome(false, null, problems, timing);
        }
        // The stopwatch is restarted so SaveMs measures only the file write and the lyric sync.
        sw.Restart();
        WriteEditedSceneFile(json);
        return new EditOutcome(true, null, problems, timing with
        {
            SaveMs = sw.Elapsed.TotalMilliseconds,
        });
    }

    private void WriteEditedSceneFile(string json)
    {
        // 変わる前の形から歌詞を引く
        string? oldJson = _openSceneJson;
        // The file gets the converted file form, while _openSceneJson on the next line keeps the
        // JSON as adopted. _openSceneId must be set here.
        File.WriteAllText(SceneFilePath(_openSceneId!), EditedFileJson(json));
        _openSceneJson = json;
        // The lyric sync needs both the previous and the new scene JSON, which is why oldJson is
        // captured before the field is replaced.
        SyncSongLyricsFile(oldJson, json);
        SyncLyricShifts(json);
    }

    /// <summary>
    /// Converts in-memory scene JSON back to the form stored on disk, using the raw text the scene
    /// was opened from. The parse skips comments and allows trailing commas, then ScriptAligner and
    /// SpeechResolver each unfill against the raw text, in that order.
    /// </summary>
    private string EditedFileJson(string json)
    {
        string? raw = _openSceneRawJson;
        if (raw is null) return json;  // 作った場面: 組み込み名だけ（別名を使っていない）
        var j = JsonNode.Parse(json, null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        })!.AsObject();
        ScriptAligner.Unfill(j, raw);
        SpeechResolver.Unfill(j, raw);
        // Output always ends with one newline. The self-check compares these strings byte for
        // byte, so generation 0 and a full undo must serialize the same way.
        return j.ToJsonString(SceneWriteOptions) + "\n";
    }

    /// <summary>
    /// Self-check of the edit path. Its steps depend on one another: generation 0 must exist before
    /// the ten edits, the undo pass relies on those edits, and the rejected cases start from the
    /// generation the redo pass reached.
    /// </summary>
    private async Task EditCheckAsync()
    {
        Log("[Edit] ===== 編集の土台の確認 開始 =====");
        string dir = FreshShotDirectory("atoi_demo_edit");
        // An environment variable that is set but empty counts as unset and falls back to the
        // default scene or template.
        var sceneId = Environment.GetEnvironmentVariable("ATOI_SCENE") is { Length: > 0 } envScene
            ? envScene : "f1_self_intro";
        var template = Environment.GetEnvironmentVariable("ATOI_EDIT_TEMPLATE")
            is { Length: > 0 } envTemplate ? envTemplate : "self_intro";
        var sceneDir = Path.GetDirectoryName(SceneFilePath(sceneId))!;
        // The scene folder is deleted and recreated so that files from an earlier run do not carry
        // over. The history is started in this folder below.
        if (Directory.Exists(sceneDir)) Directory.Delete(sceneDir, recursive: true);
        Directory.CreateDirectory(sceneDir);
        foreach (var spec in new[]
                 {
                     ($"templates/{template}/template.scene.json", "scene.json"),
                     ($"templates/{template}/narration.wav", "narration.wav"),
                 })
        {
            // Item1 is the packaged path and Item2 the file name inside the scene folder.
            await using var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(spec.Item1);
            await using var dst = File.Create(Path.Combine(sceneDir, spec.Item2));
            await src.CopyToAsync(dst);
        }
        // The copied template as read from disk is the reference for checking that generation 0's
        // file form keeps the same content.
        string originalFile = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        Log($"[Edit] 場面 {sceneId}（ひな形 {template} と試験の録音を写した）・メモリ {ProcessMemory.Summary()}");
        // If the scene cannot open, the status label text is logged and the check ends without
        // writing any tables.
        if (!await OpenSceneAsync(sceneId))
        {
            Log("[Edit] 場面を開けなかった: " + StatusLabel.Text);
            Log("[Edit] ===== 編集の土台の確認 終了 =====");
            return;
        }
        _clock = 0;
        // Header of edit.tsv. The op, undo and redo passes all add rows to this one list.
        var rows = new List<string>
        {
            "n\tkind\tlabel\taccepted\top_ms\tresolve_ms\tpose_table_ms\tprepare_ms\tapply_ms\tsave_ms\ttotal_ms\tmem_mb\tpeak_mb\tproblems",
        };
        // 0 番はひな形を開いただけ
        _editHistory = SceneHistory.Start(sceneDir, _openSceneJson!);
        // Binding the history to this id is what lets MoveEditAsync accept moves while this scene
        // stays open.
        _editHistorySceneId = sceneId;
        var file0 = EditedFileJson(_openSceneJson!);
        string describe0 = _player!.Describe();
        // The two parsed trees are compared, so comments and formatting do not count, only
        // content.
        bool sameFile0 = JsonNode.DeepEquals(ParseLoose(originalFile), ParseLoose(file0));
        Log("[Edit] 0 番のファイルの形はひな形の元のファイルと中身が"
            + (sameFile0 ? "同じ" : "違う") + "（コメントを除いて比べた）");
        await File.WriteAllTextAsync(Path.Combine(dir, "file_g0.json"), file0);
        var lib = _motions;
        var exprs = _scene.MorphNames;
        // Each entry pairs a log label with an edit from current scene JSON to a result. They run
        // in order, so later Shift, SetParam and Remove calls rely on Find locating what earlier
        // Place calls or the template left. For example, the +0.5 shift finds the clip_wave placed
        // by the first entry.
        var ops = new (string, Func<string, SceneEdit.Result>)[]
        {
            ("置く 手を振る @s1", j => SceneEdit.PlaceMotion(j, 0, "clip_wave",
                SceneEdit.Time.Of("narration/s1"), lib!)),
            ("置く 胸を指す（重ね）@s3+0.2", j => SceneEdit.PlaceMotion(j, 0, "point_chest",
                SceneEdit.Time.Of("narration/s3", 0.2), lib!)),
            ("置く 横を指す（左へ反転）@s4", j => SceneEdit.PlaceMotion(j, 0, "pose_point_side",
                SceneEdit.Time.Of("narration/s4"), lib!)),
            ("置く 手を重ねる @s5", j => SceneEdit.PlaceMotion(j, 0, "hands_clasp",
                SceneEdit.Time.Of("narration/s5"), lib!)),
            ("表情 驚き @s2", j => SceneEdit.PlaceExpr(j, 0, "surprise",
                SceneEdit.Time.Of("narration/s2"), exprs!)),
            ("表情 目を閉じる @s4+0.5 1秒", j => SceneEdit.PlaceExpr(j, 0, "eyesClosed",
                SceneEdit.Time.Of("narration/s4", 0.5), exprs!, duration: 1.0)),
            ("ずらす 手を振る +0.5", j => SceneEdit.Shift(j, 0, "full_body",
                SceneEdit.Find(j, 0, "full_body", "clip_wave"), 0.5)),
            ("ずらす 驚き −0.3", j => SceneEdit.Shift(j, 0, "face",
                SceneEdit.Find(j, 0, "face", "surprise"), -0.3)),
            ("引数 横を指す intensity 0.7", j => SceneEdit.SetParam(j, 0, "full_body",
                SceneEdit.Find(j, 0, "full_body", "pose_point_side"), "intensity",
                JsonValue.Create(0.7)!)),
            ("消す 右腕の手で示す @s4", j => SceneEdit.Remove(j, 0, "right_arm",
                SceneEdit.Find(j, 0, "right_arm", "gesture_open", "narration/s4"))),
        };
        int accepted = 0;
        for (int i = 0; i < ops.Length; i++)
        {
            var o = await ApplyEditAsync(ops[i].Item2);
            if (o.Accepted) accepted++;
            // Samples are numbered from 1 within each pass, so the kind column tells the three
            // passes apart.
            NoteEditPerformanceSample(rows, i + 1, "操作", ops[i].Item1, o);
        }
        // The file after all edits is the reference the redo pass must reproduce exactly.
        string file10 = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        string describe10 = _player.Describe();
        await File.WriteAllTextAsync(Path.Combine(dir, "file_g10.json"), file10);
        await File.WriteAllTextAsync(Path.Combine(dir, "describe_g0.txt"), describe0);
        await File.WriteAllTextAsync(Path.Combine(dir, "describe_g10.txt"), describe10);
        Log($"[Edit] 操作 10 回のうち受け入れ {accepted}・世代 {_editHistory.First}〜{_editHistory.Last}（今 {_editHistory.Current}）");
        // 取り消し/やり直しの往復も 10 回ずつ測る。下端/上端の境界の挙動も見る
        int undone = 0;
        // Only calls that moved and adopted count as undone. Calls past the lower end come back
        // refused and are still recorded as rows.
        for (int i = 0; i < 10; i++)
        {
            var o = await MoveEditAsync(-1);
            if (o.Accepted) undone++;
            NoteEditPerformanceSample(rows, i + 1, "取り消し", "", o);
        }
        string afterUndo = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        // Byte equality with file0 checks that undo restores exactly the text EditedFileJson
        // produced for generation 0.
        bool undoSame = afterUndo == file0;
        bool undoDesc = _player.Describe() == describe0;
        // One extra undo beyond the loop probes the lower edge, and its refusal text is logged. If
        // it were accepted, Refusal would be null.
        var o2 = await MoveEditAsync(-1);
        Log($"[Edit] 取り消し 10 回のうち戻った {undone}：ファイルが 0 番と" + (undoSame ? "バイトまで同じ" : "違う")
            + $"・区間の表が{(undoDesc ? "同じ" : "違う")}・11 回目は「{o2.Refusal}」");
        int redone = 0;
        for (int i = 0; i < 10; i++)
        {
            var o = await MoveEditAsync(+1);
            if (o.Accepted) redone++;
            NoteEditPerformanceSample(rows, i + 1, "やり直し", "", o);
        }
        string atEnd = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        bool redoSame = atEnd == file10;
        bool redoDesc = _player.Describe() == describe10;
        Log($"[Edit] やり直し 10 回のうち進んだ {redone}：ファイルが 10 番と" + (redoSame ? "バイトまで同じ" : "違う")
            + $"・区間の表が{(redoDesc ? "同じ" : "違う")}");
        // 置けないものが 8 件。起こす前のファイルと世代を取る
        string before = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        // The generation is recorded so the log can show that the rejected cases leave the history
        // where it was.
        int genBefore = _editHistory.Current;
        // The first motion with horizontal root motion becomes case 8. If there is none, that case
        // has no edit and is reported as not issued.
        var walk = _motions!.FirstOrDefault(m => m.HasHorizontalRootMotion);
        (string, string, Func<string, SceneEdit.Result>?)[] cases =
        [
            ("1 同じ段で重なる",
                "笑顔を今ある笑顔（0 秒から 6 秒）と重ねて 1 秒に置く",
                j => SceneEdit.PlaceExpr(j, 0, "smile", SceneEdit.Time.Abs(0), exprs!, duration: 1.0)),
            ("2 部位の段に全身の動き",
                "右腕の段の手で示すをお辞儀に入れ替える",
                j => SceneEdit.Replace(j, 0, "right_arm", SceneEdit.Find(j, 0, "right_arm", "gesture_open"), "bow", lib!, exprs!)),
            ("3 無い部位",
                "段の名前を選ぶ口が無い（置く段は全身と表情だけ）",
                null),
            ("4 無い動き",
                "一覧に無い名前の動きを置く",
                j => SceneEdit.PlaceMotion(j, 0, "no_such_motion",
                        SceneEdit.Time.Of("narration/s1"), lib!)),
            ("5 無い目印",
                "場面に無い文の目印に置く",
                j => SceneEdit.PlaceMotion(j, 0, "nod",
                        SceneEdit.Time.Of("narration/none"), lib!)),
            ("6 無い表情",
                "一覧に無い表情を置く",
                j => SceneEdit.PlaceExpr(j, 0, "wink", SceneEdit.Time.Of("narration/s1"), exprs!)),
            ("7 受け持ちが段に収まらない",
                "右腕の段の手で示すをうなずく（首から上）に入れ替える",
                j => SceneEdit.Replace(j, 0, "right_arm", SceneEdit.Find(j, 0, "right_arm", "gesture_open"), "nod", lib!, exprs!)),
            ("8 腰が水平に動く動き",
                $"「{walk?.Name ?? "（無い）"}」を置く",
                walk is null ? null
                    : j => SceneEdit.PlaceMotion(j, 0, walk.Name,
                        SceneEdit.Time.Of("narration/s1"), lib!)),
        ];
        // Header of cases.tsv. It collects rows from both the in-app cases and the standalone-file
        // cases.
        var caseRows = new List<string> { "case\thow\tresult\treason" };
        foreach (var (label, how, edit) in cases)
        {
            // A case with no edit function is recorded as not issued and never touches the scene.
            if (edit is null)
            {
                caseRows.Add($"{label}\t{how}\t出さない\t");
                Log($"[Edit] 件 {label}：{how} → 出さない");
                continue;
            }
            var o = await ApplyEditAsync(edit);
            // There are three outcomes. An accepted edit counts as a failure here, a Refusal comes
            // from the edit call itself, and anything else is rejected by problems found when the
            // scene is resolved again.
            string result = o.Accepted ? "置かれた（NG）"
                : o.Refusal is not null ? "口が受け付けない"
                : "解き直しの問題で置かない";
            string reason = o.Refusal ?? string.Join(" / ", o.Problems);
            caseRows.Add($"{label}\t{how}\t{result}\t{reason}");
            Log($"[Edit] 件 {label}：{how} → {result}・{reason}");
            // Undo writes the previous generation back to the file, so each following case starts
            // from the same file and generation.
            if (o.Accepted) await MoveEditAsync(-1);  // 世代も元へ
        }
        string after = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        Log($"[Edit] 8 件を起こそうとした後：ファイルが{(after == before ? "変わらない" : "変わった（NG）")}・世代 {genBefore} → {_editHistory.Current}");
        // edit.tsv is written only after the undo, redo and rejected-case passes have all added
        // their rows.
        await File.WriteAllLinesAsync(Path.Combine(dir, "edit.tsv"), rows);
        // 同じ 8 件を持ち込みのファイルに書いて、開かないことと理由を確かめる
        var cases2 = new[]
        {
            ("1 同じ段で重なる",
                "\"right_arm\": [ { \"motion\": \"gesture_open\", \"at\": 1.0 }, "
                + "{ \"motion\": \"point_chest\", \"at\": 1.5 } ]",
                "重なる"),
            ("2 部位の段に全身の動き",
                "\"right_arm\": [ { \"motion\": \"bow\", \"at\": 2.0 } ]",
                "部位の段には置けない"),
            ("3 無い部位",
                "\"left_leg\": [ { \"motion\": \"nod\", \"at\": 1.0 } ]",
                "部位のグループは無い"),
            ("4 無い動き",
                "\"head\": [ { \"motion\": \"no_such_motion\", \"at\": 1.0 } ]",
                "この端末に無い"),
            ("5 無い目印",
                "\"head\": [ { \"motion\": \"nod\", \"at\": { \"marker\": \"narration/none\" } } ]",
                "目印"),
            ("6 無い表情",
                "\"face\": [ { \"expr\": \"wink\", \"at\": 0 } ]",
                "この体に無い"),
            ("7 受け持ちが段に収まらない",
                "\"right_arm\": [ { \"motion\": \"nod\", \"at\": 2.0 } ]",
                "収まらない"),
            ("8 腰が水平に動く動き", "",
                "腰が水平に動く"),
        };
        // k numbers the standalone scene ids f1_bad_1 through f1_bad_8.
        int k = 0;
        foreach (var (label, part, expect) in cases2)
        {
            k++;
            // Every standalone scene gets an idle full-body track starting at 0. For case 8 the
            // walking motion is added to that track at 3.0 s, and for the other cases the part
            // text adds one more track beside it.
            string idle = """{ "motion": "idle", "at": 0, "repeat": "until_next" }""";
            string tracks = label.StartsWith("8 ", StringComparison.Ordinal)
                ? $"\"full_body\": [ {idle}, {{ \"motion\": \"{walk?.Name ?? "no_walk"}\", \"at\": 3.0 }} ]"
                : $"\"full_body\": [ {idle} ], {part}";
            // A minimal one-actor scene, ten seconds long. Only its tracks change from case to
            // case.
            string json = "{ \"schema\": \"atoi-scene-1\", \"length_s\": 10, "
                          + "\"actors\": [ { \"id\": \"a1\", "
                          + "\"appearance\": { \"body\": \"h165_muscular\", \"face\": \"latest\", "
                          + "\"garments\": [] }, \"tracks\": { " + tracks + " } } ] }\n";
            string badId = $"f1_bad_{k}";
            string badDir = Path.GetDirectoryName(SceneFilePath(badId))!;
            // Each bad scene gets a fresh folder, which is removed again after the check so no bad
            // scene is left behind.
            if (Directory.Exists(badDir)) Directory.Delete(badDir, recursive: true);
            Directory.CreateDirectory(badDir);
            await File.WriteAllTextAsync(SceneFilePath(badId), json);
            // The scene is parsed and resolved directly to collect its problem texts, apart from
            // whatever OpenSceneAsync does with the file.
            var scene = ScenePlayer.Parse(json);
            var motions = _motions;
            var groupPriority = await LoadGroupPriorityAsync();
            const int playbackClockSeed = 0;
            var problems = ScenePlayer.Resolve(
                scene,
                motions!,
                groupPriority,
                _scene!.MorphNames,
                playbackClockSeed,
                null,
                null,
                null).Problems;
            bool opened = await OpenSceneAsync(badId);
            // The check passes if any problem text contains the expected fragment, compared by
            // ordinal substring.
            bool said = problems.Any(p => p.Contains(expect));
            caseRows.Add($"{label}\t持ち込み（{badId}）\t{(opened ? "開いた（NG）" : "開かない")}・問題 {problems.Count} 件・理由に「{expect}」{(said ? "あり" : "なし（NG）")}\t{string.Join(" / ", problems)}");
            Log($"[Edit] 持ち込み {label}：{(opened ? "開いた（NG）" : "開かない")}・問題 {problems.Count} 件（{string.Join(" / ", problems)}）・「{expect}」{(said ? "あり" : "なし（NG）")}");
            // The folder is deleted whether or not the scene opened.
            Directory.Delete(badDir, recursive: true);
        }
        await File.WriteAllLinesAsync(Path.Combine(dir, "cases.tsv"), caseRows);
        Log("[Edit] 出力 " + dir + "・メモリ " + ProcessMemory.Summary());
        Log("[Edit] ===== 編集の土台の確認 終了 =====");
    }

    /// <summary>
    /// Uses the same lenient options as EditedFileJson, so text with comments or trailing commas
    /// still parses for comparison.
    /// </summary>
    private static JsonNode? ParseLoose(string json) => JsonNode.Parse(json, null,
        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

    /// <summary>
    /// Rebuilds the whole timing panel from scratch on each call. With no open scene or no lines,
    /// it hides the panel and adds nothing.
    /// </summary>
    private void BuildLineTiming()
    {
        EditLineTiming.Children.Clear();
        string? json = _openSceneJson;
        var lines = json is not null ? LineTiming.Read(json) : new List<LineTiming.Line>();
        EditLineTiming.IsVisible = lines.Count > 0;
        if (lines.Count == 0) return;
        EditLineTiming.Children.Add(new Label
        {
            Text = Str.Edit_LineTimingTitle, FontSize = 12, FontAttributes = FontAttributes.Bold,
        });
        string? marker = _editSelMarker;
        // The selected marker is matched against each line's CueId. If no line matches, a hint is
        // shown instead of per-line controls.
        var sel = marker is not null ? lines.FirstOrDefault(l => l.CueId == marker) : null;
        if (sel is null)
        {
            EditLineTiming.Children.Add(new Label
            {
                Text = Str.Edit_LineTimingHint, FontSize = 11, Opacity = 0.75,
                LineBreakMode = LineBreakMode.WordWrap,
            });
        }
        else
        {
            // n is the line's 1-based position. It appears in the label and is passed to
            // ShiftLineAsync along with the line's Id.
            int n = lines.IndexOf(sel) + 1;
            EditLineTiming.Children.Add(new Label
            {
                Text = Str.Edit_LineTimingNow(n, LineTiming.Format(sel.Shift), Clock(sel.Shifted)),
                FontSize = 11, LineBreakMode = LineBreakMode.WordWrap,
            });
            // One button per step in LineTimingSteps. Each closure captures its own step d
            // together with the selected line.
            EditLineTiming.Children.Add(TimingButtons(LineTimingSteps
                .Select(d => (LineTiming.Format(d), "edit_lt_" + Sl(d),
                    (Func<Task>)(() => ShiftLineAsync(sel.Id, n, d))))
                .ToList()));
            EditLineTiming.Children.Add(TimingButtons(new (string, string, Func<Task>)[]
            {
                (Str.Edit_LineTimingListen, "edit_lt_listen", () => ListenLineAsync(sel.Shifted)),
            }));
        }
        EditLineTiming.Children.Add(new Label
        {
            Text = Str.Edit_LineTimingAll, FontSize = 11, Opacity = 0.75,
        });
        // Shifts of the whole scene pass a null id and index 0 with ±0.1 s steps.
        EditLineTiming.Children.Add(TimingButtons(new[] { -0.1, 0.1 }
            .Select(d => (LineTiming.Format(d), "edit_lt_all_" + Sl(d),
                (Func<Task>)(() => ShiftLineAsync(null, 0, d))))
            .ToList()));

        // Negative times show as 0, and tenths are truncated. For example, 65.25 s shows as
        // "1:05.2".
        static string Clock(double s) => TimeSpan.FromSeconds(Math.Max(0, s))
            .ToString("m\\:ss\\.f", System.Globalization.CultureInfo.InvariantCulture);
        // Makes a step value safe for an AutomationId. For example, -0.1 becomes "n0_1" and 0.1
        // becomes "0_1", giving ids like edit_lt_all_n0_1.
        static string Sl(double s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture)
            .Replace('+', 'p').Replace('-', 'n').Replace('.', '_');
    }

    /// <summary>
    /// Lays the buttons out in one row with one star column each, so they share the width equally
    /// whatever their count.
    /// </summary>
    private static Grid TimingButtons(IReadOnlyList<(string, string, Func<Task>)> items)
    {
        var grid = new Grid { ColumnSpacing = 4 };
        for (int i = 0; i < items.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var (text, id, act) = items[i];
            var button = new Button
            {
                Text = text, FontSize = 12, Padding = new Thickness(2, 4), MinimumHeightRequest = 44,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            button.AutomationId = id;
            // The click handler awaits the item's action, so the shift or preview runs each time
            // the button is pressed.
            button.Clicked += async (_, _) => await act();
            grid.Add(button, i, 0);
        }
        return grid;
    }
}
