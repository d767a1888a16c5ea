/*
 * Drives the scene edit panel of the demo page: opening and closing it, sliding caption line
 * timing, listening near a line, keeping the lyric timing file in step, and drawing the timeline.
 * Timing edits pass a transform into EditOpAsync that turns the open scene JSON into either new
 * JSON or a localized refusal. The timeline is built in two steps: ReadBlocks turns the scene's
 * tracks into timed blocks, and BuildTimeline places them on a canvas at 40 pixels per second. The
 * methods share _openSceneJson, _player, the current selection and _uiTask, which always holds the
 * latest UI operation.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using NorroRia.Audio;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorroRia.Pages;

/// <summary>
/// Edit panel: opening and closing it, shifting caption line timing, and the
/// timeline of motion and expression blocks.
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// Slide a line's timing later or earlier. lineId null shifts all lines
    /// together. Refused when a line would start before the beginning, end past
    /// the end, or break the order of the lines.
    /// </summary>
    Task ShiftLineAsync(string? lineId, int n, double delta)
    {
        // Does nothing when another edit is busy or when no scene or player is open, so callers
        // always get a finished task.
        if (_editBusy || _openSceneJson == null || _player == null) return Task.CompletedTask;
        double len = _player.LengthSeconds;
        // This label names the edited line, or all lines, in the edit log.
        string target = lineId == null ? "全部の行" : $"行 {n}（{lineId}）";
        // The started operation is stored in _uiTask as well as returned.
        return _uiTask = LineTimingOpAsync(target, lineId, n, delta, len);
    }

    async Task LineTimingOpAsync(string target, string? lineId, int n, double delta, double len)
    {
        // Shift is given the clip length so it can refuse a line that would run past the end. Any
        // refusal code it does not know falls through to the generic refusal message.
        await EditOpAsync("字幕の時刻", target, "", LineTiming.Format(delta), j =>
        {
            var change = LineTiming.Shift(j, lineId, delta, len);
            if (change.Ok) return new SceneEdit.Result(change.Json, (string?)null);
            return SceneEdit.Result.No(change.Refusal switch
            {
                "before_start" => NorroRia.Localization.Str.Edit_LineTimingRefuseStart,
                "after_end" => NorroRia.Localization.Str.Edit_LineTimingRefuseEnd,
                "order" => NorroRia.Localization.Str.Edit_LineTimingRefuseOrder,
                _ => NorroRia.Localization.Str.Edit_LineTimingRefuseNone,
            });
        }, false, false);
        // No success message is written while the problems label is showing or once the scene is
        // closed.
        if (EditProblems.IsVisible || _openSceneJson == null) return;
        // The lines are read again from the updated JSON, so the message shows that line's stored
        // Shift after the edit rather than the delta just applied.
        var lines = LineTiming.Read(_openSceneJson);
        if (lineId == null)
            EditStatus.Text = NorroRia.Localization.Str.Edit_LineTimingAllDone(LineTiming.Format(delta));
        else if (lines.FirstOrDefault(l => l.Id == lineId) is { } line)
            EditStatus.Text = NorroRia.Localization.Str.Edit_LineTimingDone(n, LineTiming.Format(line.Shift));
    }

    /// <summary>Listen from two seconds before a line begins.</summary>
    Task ListenLineAsync(double shiftedStart)
    {
        if (_player == null) return Task.CompletedTask;
        // The jump point is clamped at zero: a line starting at 1.2 s plays from 0, and one at 5.0
        // s plays from 3.0.
        JumpEditClock(Math.Max(0, shiftedStart - 2));
        // The play handler runs only when playback is stopped; if it is already playing, only the
        // clock jumps.
        if (!_running) OnPlayClicked(null, EventArgs.Empty);
        // The start time is logged with three decimals in invariant culture, whatever the user's
        // locale.
        LogEdit("字幕の時刻", "2 秒前から聞く", "", shiftedStart.ToString("0.000", CultureInfo.InvariantCulture), true, "");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Brings the lyrics timing file named by the scene in line with the scene's
    /// line shifts. Failures are only logged.
    /// </summary>
    void SyncLyricShifts(string sceneJson)
    {
        try
        {
            // The lyrics file name comes from the scene's tempo data; when no scene is open it is
            // treated as missing.
            var lyrics = _openSceneId == null ? null : SongTempo.Read(sceneJson)?.Lyrics;
            if (string.IsNullOrEmpty(lyrics)) return;
            // A lyrics file name is resolved relative to the folder of the open scene's file.
            var path = Path.Combine(Path.GetDirectoryName(SceneFilePath(_openSceneId!))!, lyrics);
            if (!File.Exists(path)) return;
            // A null result means there is nothing to change, so the file is not rewritten.
            var synced = LineTiming.SyncLyrics(File.ReadAllText(path), sceneJson);
            if (synced != null)
            {
                File.WriteAllText(path, synced);
                Log($"[LineTiming] 歌詞の時刻ファイル {lyrics} のずらしを場面に合わせた");
            }
        }
        catch (Exception ex) { Log($"[LineTiming] 歌詞の時刻ファイルを直せない: {ex.Message}"); }
    }

    /// <summary>Dev helper: runs the line-timing check and logs what it finds.</summary>
    async Task LineTimingCheckAsync()
    {
        // The end marker is logged whether the check finished or threw.
        try { await DemoLineTimingAsync(); }
        catch (Exception ex) { Log($"[LineTiming] 例外: {ex}"); }
        Log("[LineTiming] ===== 字幕の時刻の確認 終了 =====");
    }

    async Task EditMemCheckAsync()
    {
        // As with the line-timing check, the end marker is logged even after an exception.
        try { await RunEditMemoryCheckAsync(); }
        catch (Exception ex) { Log($"[EditMem] 例外: {ex}"); }
        Log("[EditMem] ===== 置き直しのメモリの確認 終了 =====");
    }


    /// <summary>
    /// The open operation is stored in _uiTask before it is awaited.
    /// </summary>
    async void OnOpenEditClicked(object? sender, EventArgs e) => await (_uiTask = OpenEditPanelAsync());

    /// <summary>Returns whether the edit panel actually opens.</summary>
    async Task<bool> OpenEditPanelAsync()
    {
        // Opening needs a player, a scene id and scene JSON; otherwise it shows a hint and reports
        // that the panel did not open.
        if (_player == null || _openSceneId == null || _openSceneJson == null)
        {
            SetStatus(NorroRia.Localization.Str.Edit_OpenSceneFirst, false); return false;
        }

        // Stop playing.
        _running = false;
        PauseAudio();
        PlayButton.Text = NorroRia.Localization.Str.Common_Play;

        // Baked garments switch to light mode for editing.
        if (UseBakedGarments && !LightMode) { _editForcedLight = true; await SwitchGarmentModeAsync("light"); }

        // History restarts only when there is none or it belongs to another scene, so reopening
        // the same scene keeps its undo history.
        if (_editHistory == null || _editHistorySceneId != _openSceneId)
        {
            _editHistory = SceneHistory.Start(Path.GetDirectoryName(SceneFilePath(_openSceneId))!, _openSceneJson);
            _editHistorySceneId = _openSceneId;
        }
        // Both the caption marker selection and the block selection are cleared on every open.
        _editSelMarker = null;
        _editSel = null;
        SceneControls.IsVisible = false;
        ExportSection.IsVisible = false;
        EditPanel.IsVisible = true;
        _editPanelWatch.Restart();
        EditProblems.IsVisible = false;
        // A different hint is shown when baked garments were forced into light mode.
        EditStatus.Text = _editForcedLight ? NorroRia.Localization.Str.Edit_HintBaked : NorroRia.Localization.Str.Edit_Hint;
        LogEdit("区画を開く", _openSceneId, "", "", true, "");
        // The panel is rebuilt only after the selection is reset, so it opens with nothing
        // highlighted.
        RebuildEditPanel();
        SetStatus(NorroRia.Localization.Str.Edit_EditingScene(ShownSceneName(_openSceneId)), true);
        return true;
    }

    void OnEditBackClicked(object? sender, EventArgs e)
    {
        // Closing the panel stops playback, just as opening it does.
        _running = false;
        PauseAudio();
        EditPanel.IsVisible = false;
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        LogEdit("区画を閉じる", _openSceneId ?? "", "", "", true, "");
        UpdateButtons();
    }

    // --- Edit UI (AutomationId edit_*) --------------------------------------------
    string? EditJson => _openSceneJson;

    /// <summary>
    /// This picks the language used for motion display names.
    /// </summary>
    static string MotionLang => NorroRia.Localization.Str.IsEnglish ? "en" : "ja";

    void RebuildEditPanel()
    {
        // A build failure is logged and shown in the problems label instead of propagating.
        try { RebuildEditPanelCore(); }
        catch (Exception ex)
        {
            Log($"[EditUI] 区画を組めなかった: {ex}");
            EditProblems.Text = NorroRia.Localization.Str.Edit_BuildFailed(ex.Message);
            EditProblems.IsVisible = true;
        }
    }

    /// <summary>
    /// Buttons fill the grid row by row: item i goes to column i % columns and row i / columns.
    /// Seven items in three columns give three rows, the last holding one button.
    /// </summary>
    Grid ButtonGrid(IReadOnlyList<(string Text, string Id, Func<Task> Act)> items, int columns = 3)
    {
        var g = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        for (int c = 0; c < columns; c++) g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int i = 0; i < items.Count; i++)
        {
            if (i % columns == 0) g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var (text, id, act) = items[i];
            var b = new Button { Text = text, AutomationId = id, FontSize = 11, Padding = new Thickness(1, 2), HeightRequest = 32, LineBreakMode = LineBreakMode.TailTruncation };
            // Each click stores the action's task in _uiTask.
            b.Clicked += async (_, _) => await (_uiTask = act());
            g.Add(b, i % columns, i / columns);
        }
        return g;
    }

    /// <summary>
    /// Expression entries use the display table and fall back to their raw key; motions use their
    /// display name from the motion list, then their name, then "?".
    /// </summary>
    string NameOf(System.Text.Json.Nodes.JsonNode e)
    {
        var expr = e["expr"]?.GetValue<string>();
        if (expr != null) return SceneEdit.ExprDisplay.GetValueOrDefault(expr, expr);
        var mot = e["motion"]?.GetValue<string>() ?? "?";
        return _motions.FirstOrDefault(i => i.Name == mot)?.DisplayName(MotionLang) ?? mot;
    }

    List<EditBlock> ReadBlocks(System.Text.Json.Nodes.JsonObject? tracks)
    {
        var blocks = new List<EditBlock>();
        if (tracks == null || _player == null) return blocks;
        double len = _player.LengthSeconds;
        // Tracks other than full_body and face are body tracks; a block's Lane is its track's
        // index in this list, or -1 for full_body and face.
        var body = tracks.Select(kv => kv.Key).Where(k => k != "full_body" && k != "face").ToList();
        foreach (var (track, node) in tracks)
        {
            if (node is not System.Text.Json.Nodes.JsonArray arr) continue;
            // EntryTimes may give null for an entry. Such an entry starts where the previous one
            // ended, or at 0 for the first entry.
            var times = SceneEdit.EntryTimes(EditJson!, 0, track);
            double prev = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                var e = arr[i]!;
                var isExpr = e["expr"] != null;
                double start = times[i] ?? prev, end;
                if (isExpr) end = start + (e["duration_s"] is System.Text.Json.Nodes.JsonValue dv && dv.TryGetValue<double>(out var du) ? du : 2.0);
                else if (track == "full_body")
                {
                    // Ends where the next thing starts.
                    double? next = null;
                    // This finds the nearest later entry with a known start time; if there is
                    // none, the block runs to the clip's end.
                    for (int j = i + 1; j < arr.Count && next == null; j++) next = times[j];
                    end = next ?? len;
                    if (e["repeat"] == null)
                    {
                        // A last non-looping motion is shown at its own length.
                        var mi = _motions.FirstOrDefault(m => m.Name == e["motion"]?.GetValue<string>());
                        // Example: with a clip length of 20, a last non-looping motion starting at
                        // 8 with a length of 3 ends at 11 instead of 20.
                        if (mi != null && !mi.IsPose && !mi.Loop && next == null) end = Math.Min(len, start + mi.LengthSeconds);
                    }
                }
                else
                {
                    // Other tracks divide the motion length by its speed: length 3 at speed 2
                    // lasts 1.5 s. An unknown motion counts as 1 s.
                    var mi = _motions.FirstOrDefault(m => m.Name == e["motion"]?.GetValue<string>());
                    double sp = e["speed"] is System.Text.Json.Nodes.JsonValue sv && sv.TryGetValue<double>(out var su) ? su : 1.0;
                    end = start + (mi?.LengthSeconds ?? 1f) / sp;
                }
                // The shown end is at least start + 1 second and at most the clip length. The
                // last argument marks body tracks, which get their own rows.
                blocks.Add(new(track, i, NameOf(e), isExpr, start, Math.Min(Math.Max(end, start + 1.0), len), track != "full_body" && track != "face")
                    { Lane = body.IndexOf(track) });
                // The next start time without a value follows on from the unclamped end.
                prev = end;
            }
        }
        return blocks;
    }

    void BuildTimeline(List<EditBlock> blocks, List<NorroRia.Motion.ScenePlayer.CaptionCue> sentences)
    {
        // Seconds map to x as a 40-pixel left gutter plus 40 pixels per second, so 2.5 s lands at
        // 140.
        double px(double s) => 40 + s * 40;
        void At(View v, double x, double y, double w, double h)
        {
            AbsoluteLayout.SetLayoutBounds(v, new Rect(x, y, w, h));
            EditTimeline.Children.Add(v);
        }
        EditTimeline.Clear();
        double len = _player!.LengthSeconds;
        // The canvas adds 20 pixels after the clip's end.
        double w = 40 + len * 40 + 20;
        EditTimeline.WidthRequest = w;
        // Duration axis + one tick every 2 s.
        for (int s = 0; s <= (int)len; s += 2)
            At(new Label { Text = $"{s}", FontSize = 9, Opacity = .6 }, px(s), 0, 24, 14);
        // The sentences row, numbered; the selected one is highlighted.
        for (int i = 0; i < sentences.Count; i++)
        {
            var sent = sentences[i];
            // The sentence whose id matches _editSelMarker is drawn in the accent colour; each bar
            // is at least 4 pixels wide.
            At(new BoxView { Color = _editSelMarker == sent.Id ? Theme.Accent : Theme.Muted, Opacity = .5 },
                px(sent.Start), 16, Math.Max(4, (sent.End - sent.Start) * 40 - 2), 10);
            At(new Label { Text = $"{i + 1}", FontSize = 9 }, px(sent.Start) + 2, 14, 16, 14);
        }
        // Body rows only for the bodies that are actually there (a body without
        // a single change of its own gets no empty row).
        var rows = blocks.Where(b => b.Lane2).GroupBy(b => b.Lane).OrderBy(g => g.Key).Select(g => g.First().Track).ToList();
        // Body rows start at y 70, 24 pixels apart, and the face lane follows them. With two rows
        // the face lane sits at 122 and the canvas is 158 high.
        double rowsY = 70;
        double exprY = rowsY + rows.Count * 24 + 4;
        EditTimeline.HeightRequest = exprY + 36;
        At(new Label { Text = NorroRia.Localization.Str.Tab_Move, FontSize = 10 }, 0, 40, 40, 16);
        for (int r = 0; r < rows.Count; r++)
            At(new Label { Text = SceneEdit.TrackDisplay.GetValueOrDefault(rows[r], rows[r]), FontSize = 9, Opacity = .7 },
               0, rowsY + r * 24 + 4, 40, 14);
        At(new Label { Text = NorroRia.Localization.Str.Edit_LaneFace, FontSize = 10 }, 0, exprY + 8, 40, 16);
        foreach (var b in blocks)
        {
            // Non-expression blocks outside body tracks share one lane at y 32; expression blocks
            // go to the face lane.
            double y = b.IsExpr ? exprY : b.Lane2 ? rowsY + rows.IndexOf(b.Track) * 24 : 32;
            double th = b.IsExpr ? 30 : b.Lane2 ? 22 : 34;
            // A block is selected when both its track and entry index match _editSel.
            bool sel = _editSel is ({ } t, { } i) && t == b.Track && i == b.Index;
            // A warning mark appears when a player segment on the same track, starting from the
            // padded block start up to just before the block end, has a pierce mark. The small
            // epsilon leaves out a segment that starts exactly at the end.
            var hasMark = !b.IsExpr && _player.Segments.Any(sg => sg.Track == b.Track && sg.Start >= b.Start - EditWindowPadSeconds && sg.Start < b.End - 0.000001 && _pierceMarks.ContainsKey(SegKey(sg)));
            var btn = new Button
            {
                Text = (hasMark ? "\u26A0" : "") + b.Name, AutomationId = $"edit_b_{b.Track}_{b.Index}",
                FontSize = 10, Padding = new Thickness(1, 0), CornerRadius = 4, LineBreakMode = LineBreakMode.TailTruncation,
                BackgroundColor = Color.FromArgb(sel ? "#1565C0" : hasMark ? "#EF6C00" : b.IsExpr ? "#8E24AA" : b.Lane2 ? "#78909C" : "#43A047"),
                TextColor = Colors.White, BorderWidth = 0,
            };
            // The track and index are captured in a local so each button's click handler selects
            // its own block.
            var key = (b.Track, b.Index);
            btn.Clicked += async (_, _) => await (_uiTask = SelectBlockAsync(key.Track, key.Index));
            // Blocks are at least 28 pixels wide so short ones stay clickable.
            At(btn, px(b.Start), y, Math.Max(28, (b.End - b.Start) * 40 - 2), th);
        }
        // The clock line.
        At(new BoxView { Color = Color.FromArgb("#D32F2F") }, px(Math.Clamp(_clock, 0.0, len)), 0, 2, exprY + 34);
    }
}
