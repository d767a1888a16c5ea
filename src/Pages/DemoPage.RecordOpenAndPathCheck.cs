/*
 * Opens a scene's narration script for recording and runs a hand-path check over a scene's
 * animation. OpenRecordAsync parses the scene JSON and takes the first clip that IsScriptClip
 * accepts. It rejects the scene with a status message when there is no such clip, when any line
 * passes HasLineTime, or when the clip's file is empty. Otherwise it closes the scene if it is
 * open for playback, resets the recording state and shows the record panel. RunPathCheckAsync
 * takes its scene, body and time window from environment variables, opens the scene, and counts
 * hand paths through CountPathAsync. It then writes one path.tsv row per segment and hand, plus
 * the per-frame rows to frames.tsv.
 */
using System.Globalization;
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Localization;

namespace NorroRia.Pages;

// 録音の区画を開く・手の通り道の検査
public partial class DemoPage
{
    private async Task<bool> OpenRecordAsync(string sceneId)
    {
        // Cleared before any check, so every return path, including failures, leaves it false.
        _recBackHome = false;
        try
        {
            string json = await File.ReadAllTextAsync(await EnsureSceneFileAsync(sceneId));
            ScenePlayer.Scene scene = ScenePlayer.Parse(json);
            ScenePlayer.AudioClip clip = scene.Audio.FirstOrDefault(IsScriptClip);
            if (clip == null)
            {
                SetStatus(Str.Record_NoScript(sceneId), false);
                return false;
            }
            if (clip.Lines.Any(HasLineTime))
            {
                SetStatus(Str.Record_ScriptHasTimes(sceneId), false);
                return false;
            }
            if (clip.File.Length == 0)
            {
                SetStatus(Str.Record_NoFile(sceneId), false);
                return false;
            }
            // When the scene to record is also open for playback, playback stops and its audio and
            // cached scene are dropped before the record panel replaces the scene controls.
            if (_openSceneId == sceneId)
            {
                StopScene(false);
                DisposeAudio();
                _openSceneId = null;
                _openSceneJson = null;
                UpdateButtons();
            }
            _recSceneId = sceneId;
            _recClip = clip;
            // Recording restarts at the first line with no alignment, and _recTexts keeps the line
            // texts in clip order, so its count is the sentence count shown in the title.
            _recIndex = 0;
            _recAlign = null;
            _recTexts = clip.Lines.Select(l => l.Text).ToList();
            SceneControls.IsVisible = false;
            ExportSection.IsVisible = false;
            RecordPanel.IsVisible = true;
            var tpl = scene.Template;
            // Null when the scene has no template, the catalog is not loaded, or no entry's
            // Id equals the template's Id; each of these falls back to the scene-id title.
            SceneTemplate.Info info = tpl == null ? null : _tplCatalog?.Templates.FirstOrDefault(x => x.Id == tpl.Id);
            RecordTitle.Text = info != null
                ? Str.Record_TitleTemplate(info.Name, _recTexts.Count)
                : Str.Record_TitleScene(sceneId, _recTexts.Count);
            if (File.Exists(RecordTargetPath))
            {
                AnalyzeRecording(RecordTargetPath, Str.Record_WhatCurrent, null);
            }
            else
            {
                RecordStatus.Text = Str.Record_NoRecordingYet;
            }
            UpdateRecordUi();
            Log($"[Record] 録音の区画を開いた：場面 {sceneId}・録音 {clip.Id}（{RecordTargetPath}）・文 {_recTexts.Count}");
            return true;
        }
        catch (Exception ex)
        {
            // Read, parse and UI errors are reported through the same status label and return
            // false, just as the validation failures above do.
            SetStatus(Str.Record_OpenFailed(ex.Message), false);
            return false;
        }
    }

    private async Task RunPathCheckAsync()
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        Log("[Path] ===== 手の通り道の検査 開始 =====");
        string text = Environment.GetEnvironmentVariable("ATOI_SCENE");
        // An unset or empty ATOI_SCENE falls back to "demo_narrated".
        string sceneId = text is { Length: > 0 } ? text : "demo_narrated";
        string body = Environment.GetEnvironmentVariable("ATOI_PATH_BODY");
        if (body is { Length: > 0 })
        {
            _overrideBody = body;
        }
        // The overrides last only for OpenSceneAsync and are cleared in finally, so they are not
        // left set when opening fails or throws.
        _overrideGarments = Array.Empty<string>();
        try
        {
            if (!await OpenSceneAsync(sceneId))
            {
                Log("[Path] 場面を開けなかった: " + StatusLabel.Text);
                return;
            }
        }
        finally
        {
            _overrideBody = null;
            _overrideGarments = null;
        }

        // Infinite bounds count every frame; "1.5,3" limits counting to 1.5–3 s, while a value
        // without exactly two parsable numbers is ignored without a log line.
        double from = double.NegativeInfinity;
        double to = double.PositiveInfinity;
        string window = Environment.GetEnvironmentVariable("ATOI_PATH_WINDOW");
        if (window is { Length: > 0 } && window.Split(',') is { Length: 2 } parts
            && double.TryParse(parts[0], NumberStyles.Float, invariantCulture, out double start)
            && double.TryParse(parts[1], NumberStyles.Float, invariantCulture, out double end))
        {
            from = start;
            to = end;
            Log($"[Path] 窓 {from:0.000}〜{to:0.000} 秒のコマだけ数える");
        }

        PathCount result = await TraceTouches(from, to);
        if (result == null)
        {
            // A null count ends the check without writing any report.
            return;
        }

        List<ScenePlayer.Segment> segments = result.Segments;
        Dictionary<(int, string), (double, double, int)> worst = result.Worst;
        Dictionary<(int, string), (Vector3, Vector3)> box = result.Box;
        List<string> frameRows = result.FrameRows;
        int disagree = result.Disagree;
        int frames = result.Frames;
        Dictionary<string, MotionLibrary.Info> motions = _motions.ToDictionary((MotionLibrary.Info m) => m.Name, StringComparer.Ordinal);
        string path = FreshShotDirectory("atoi_demo_path");
        List<string> list = new List<string> { "track\tlayer\tmotion\tmirror\tstart_s\tend_s\tside\ttouch\tdeepest_cm\tat_s\tvertex\tbox_min\tbox_max" };
        int deep = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            ScenePlayer.Segment segment = segments[i];
            foreach (string side in new string[] { "right", "left" })
            {
                // On a mirrored segment the motion's HandTouch list is checked for the opposite
                // hand, so the "right" side looks up "left"; an unknown motion gives false.
                bool touch = motions.TryGetValue(segment.Motion, out var info)
                    && info.HandTouch is { } sides
                    && sides.Contains(segment.Mirror ? (side == "right" ? "left" : "right") : side);
                // A side with no recorded depth gets NaN and vertex -1; because NaN < -0.5 is
                // false, it is never counted as deep and its cells are written empty.
                var (deepest, atSeconds, vertex) = worst.TryGetValue((i, side), out var w) ? w : (double.NaN, double.NaN, -1);
                var (boxMin, boxMax) = box.TryGetValue((i, side), out var b) ? b : (Vector3.Zero, Vector3.Zero);
                if (!touch && deepest < -0.5)
                {
                    deep++;
                }
                // Formatting with the invariant culture keeps a dot as the decimal mark whatever
                // the system locale, and each box corner is written as a comma-joined triple with
                // one decimal.
                list.Add(string.Create(invariantCulture, $"{segment.Track}\t{segment.Layer}\t{segment.Motion}\t{(segment.Mirror ? 1 : 0)}\t{segment.Start:0.000}\t{segment.End:0.000}\t{side}\t{(touch ? 1 : 0)}\t{(double.IsNaN(deepest) ? "" : deepest.ToString("0.000", invariantCulture))}\t{(double.IsNaN(atSeconds) ? "" : atSeconds.ToString("0.000", invariantCulture))}\t{vertex}\t{boxMin.X:0.0},{boxMin.Y:0.0},{boxMin.Z:0.0}\t{boxMax.X:0.0},{boxMax.Y:0.0},{boxMax.Z:0.0}"));
            }
        }
        await File.WriteAllLinesAsync(Path.Combine(path, "path.tsv"), list);
        await File.WriteAllLinesAsync(Path.Combine(path, "frames.tsv"), frameRows);
        Log($"[Path] ±Z の巻き数が食い違った点（中と数えない）：延べ {disagree}");
        Log($"[Path] {frames} コマ・区間 {segments.Count}：触れる指定の無い側で −0.5cm より深い区間と側 {deep}。{path}/path.tsv・frames.tsv に保存");
        Log("[Path] ===== 手の通り道の検査 終了 =====");
    }
}
