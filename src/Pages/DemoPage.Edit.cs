/*
 * Applies one edit to the open scene: the edit call turns the open JSON into new JSON or refuses,
 * the new JSON is resolved against the live player, and only an edit that resolves without
 * problems becomes the next history generation and is written to the scene file. Adoption times
 * each stage so the edit checks can table them.
 */
using System.Diagnostics;
using NorroRia.Localization;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>編集を一つ当てる。断られたか、解き直しで問題が出たら、場面もファイルもそのまま。</summary>
    private async Task<EditOutcome> ApplyEditAsync(Func<string, SceneEdit.Result> edit)
    {
        var timing = new EditTiming(0, 0, 0, 0, 0, 0);
        if (_player is null || _openSceneId is null || _openSceneJson is null)
            return new EditOutcome(false, Str.Edit_OpenSceneFirst, [], timing);
        // The history belongs to one scene; a history of another scene starts over here.
        if (_editHistory is null || _editHistorySceneId != _openSceneId)
        {
            _editHistory = SceneHistory.Start(Path.GetDirectoryName(SceneFilePath(_openSceneId))!, _openSceneJson);
            _editHistorySceneId = _openSceneId;
        }
        var sw = Stopwatch.StartNew();
        var result = edit(_openSceneJson);
        if (!result.Ok)
            return new EditOutcome(false, result.Refusal, [], timing);
        double opMs = sw.Elapsed.TotalMilliseconds;
        var (problems, adopted) = await AdoptEditedJsonAsync(result.Json!);
        timing = adopted with { OpMs = opMs };
        if (problems.Count > 0)
            return new EditOutcome(false, null, problems, timing);
        sw.Restart();
        _editHistory.Push(result.Json!);
        WriteEditedSceneFile(result.Json!);
        return new EditOutcome(true, null, problems, timing with { SaveMs = sw.Elapsed.TotalMilliseconds });
    }

    /// <summary>
    /// Resolves edited scene JSON with the live player's motions, morph names, lip envelopes and
    /// visemes. Any problem leaves the playing scene untouched; otherwise the animator is prepared,
    /// the player replaced, the sounds kept in step and the pose applied at the current clock.
    /// </summary>
    private async Task<(IReadOnlyList<string> Problems, EditTiming Timing)> AdoptEditedJsonAsync(string json)
    {
        var sw = Stopwatch.StartNew();
        var (scene, _) = await WithOwnVisemesAsync(_openSceneId!, ScenePlayer.Parse(json));
        var lips = _player!.Lips.ToDictionary(l => l.clip.Id, l => l.envelope, StringComparer.Ordinal);
        var groupPriority = await LoadGroupPriorityAsync();
        double before = sw.Elapsed.TotalMilliseconds;
        var table = await PoseTableForAsync(scene);
        double poseTableMs = sw.Elapsed.TotalMilliseconds - before;
        var player = ScenePlayer.Resolve(scene, _motions, groupPriority, _scene.MorphNames, 0, lips, table, _player.Visemes);
        double resolveMs = sw.Elapsed.TotalMilliseconds - poseTableMs;
        if (player.Problems.Count > 0)
            return (player.Problems.ToList(), new EditTiming(0, resolveMs, poseTableMs, 0, 0, 0));

        sw.Restart();
        await _animator.PrepareAsync(player, _motions);
        double prepareMs = sw.Elapsed.TotalMilliseconds;

        sw.Restart();
        _player = player;
        SyncSounds(player.Source);
        _animator.Apply(player.Evaluate(_clock));
        _scene.ApplyBodyPoseNow();
        return ([], new EditTiming(0, resolveMs, poseTableMs, prepareMs, sw.Elapsed.TotalMilliseconds, 0));
    }
    /// <summary>
    /// 編集の区画を、開いている場面の JSON から組み直す：文の一覧と置ける物の板、字幕の時刻、時間の帯、
    /// 選んだブロックの操作、戻す・やり直すの可否。
    /// </summary>
    private void RebuildEditPanelCore()
    {
        EditProblems.IsVisible = false;
        EditTitle.Text = _openSceneId is null ? "" : ShownSceneName(_openSceneId);
        EditUndoButton.IsEnabled = _editHistory?.CanUndo == true;
        EditRedoButton.IsEnabled = _editHistory?.CanRedo == true;
        BuildSongTempo();
        BuildLineTiming();
        if (EditJson is null || _player is null)
        {
            EditSentences.Children.Clear();
            EditPalette.Children.Clear();
            EditTimeline.Clear();
            EditBlockControls.Children.Clear();
            EditBlockControls.IsVisible = false;
            return;
        }
        var root = System.Text.Json.Nodes.JsonNode.Parse(EditJson, documentOptions: new System.Text.Json.JsonDocumentOptions
        { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        // Every edit works on the first actor, so the timeline shows that actor's tracks.
        var tracks = root["actors"]?[0]?["tracks"] as System.Text.Json.Nodes.JsonObject;
        var blocks = ReadBlocks(tracks);
        // One row of sentences: the captions of the first language only.
        var lang = _player.Captions.FirstOrDefault()?.Lang;
        var sentences = _player.Captions.Where(c => c.Lang == lang).ToList();
        BuildSentencesAndPalette(tracks, sentences);
        BuildTimeline(blocks, sentences);
        BuildBlockControls(blocks);
    }
    /// <summary>edit.tsv に一行：何回目・種類・名前・受けたか・段ごとの時間・メモリ・問題。</summary>
    private static void NoteEditPerformanceSample(List<string> rows, int n, string kind, string label, EditOutcome o)
    {
        var (mb, peak) = NorroRia.Utilities.ProcessMemory.Read();
        var t = o.Timing;
        rows.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{n}\t{kind}\t{label}\t{(o.Accepted ? 1 : 0)}\t{t.OpMs:0.0}\t{t.ResolveMs:0.0}\t{t.PoseTableMs:0.0}\t{t.PrepareMs:0.0}\t{t.ApplyMs:0.0}\t{t.SaveMs:0.0}\t{t.TotalMs:0.0}\t{mb:0}\t{peak:0}\t{o.Refusal ?? string.Join(" / ", o.Problems)}"));
    }
    /// <summary>選んだブロックを delta 秒ずらす（編集の一つの道を通る）。</summary>
    private Task EditMoveBlockAsync(int actor, string track, int index, double delta) =>
        EditOpAsync(delta < 0 ? Str.Edit_ShiftEarlier : Str.Edit_ShiftLater, $"{track}/{index}", "",
            delta.ToString("+0.0;-0.0", Inv) + "s", s => SceneEdit.Shift(s, actor, track, index, delta));
}
