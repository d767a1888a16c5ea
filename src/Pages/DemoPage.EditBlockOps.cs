/*
 * Builds the controls for the selected timeline block and routes every scene edit through one
 * guarded path. Clicks, slider releases and the motion or expression pickers call EditOpAsync,
 * which sets _editBusy and disables EditPanel. It then applies the edit, logs it to edit_log.tsv,
 * shows any refusal, checks segments against a snapshot taken before the edit, and moves the clock
 * to the selection. Undo and redo take the same path through EditMoveAsync. _editSel (a block) and
 * _editSelMarker (a sentence) hold the selection, and choosing one clears the other. Every path
 * ends with RebuildEditPanel.
 */
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Rebuilds the controls from scratch each time and reads the current parameter values straight
    /// from EditJson, so the controls always start from the stored scene. The panel stays hidden
    /// when nothing is selected or when no block matches the selected track and index.
    /// </summary>
    void BuildBlockControls(List<EditBlock> blocks)
    {
        EditBlockControls.Children.Clear();
        EditBlockControls.IsVisible = false;
        if (_editSel is not { } sel) return;
        var (track, index) = sel;
        var blk = blocks.FirstOrDefault(b => b.Track == track && b.Index == index);
        if (blk is null) return;
        EditBlockControls.IsVisible = true;

        // 選んだブロックの操作を EditBlockControls の中に作る。
        var root = System.Text.Json.Nodes.JsonNode.Parse(EditJson, documentOptions: new System.Text.Json.JsonDocumentOptions
        { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        // Reads the first actor, which matches the actor index 0 passed to every SceneEdit call
        // here.
        var blkNode = root["actors"]![0]!["tracks"]![track]![index]!;
        EditBlockControls.Children.Add(new Label
        {
            Text = Str.Edit_SelectedBlock(blk.Name,
                SceneEdit.TrackDisplay.GetValueOrDefault(track, track), blk.Start),
            FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap
        });

        // Each entry is a caption, an automation id and a deferred action, laid out two per row by
        // ButtonGrid. The shift buttons move the block 0.5 s earlier or later for both block
        // kinds, and kind-specific buttons are appended below.
        var adjusted = new List<(string Text, string Id, Func<Task> Run)>
        {
            (Str.Edit_ShiftEarlier, "edit_shift_minus",
             () => EditMoveBlockAsync(0, track!, index, -0.5)),
            (Str.Edit_ShiftLater, "edit_shift_plus",
             () => EditMoveBlockAsync(0, track!, index, +0.5)),
        };
        // Expression blocks get weight and duration controls. The value 0.5 or 2.0 is used when
        // the JSON lacks the key or holds a non-numeric value.
        if (blk.IsExpr)
        {
            double weight = blkNode["weight"] is
                                System.Text.Json.Nodes.JsonValue wv && wv.TryGetValue<double>(out var w) ? w : 0.5;
            double dur = blkNode["duration_s"] is
                                 System.Text.Json.Nodes.JsonValue dv && dv.TryGetValue<double>(out var d) ? d : 2.0;
            // Length moves in 0.5 s steps with a floor of 0.5 s and is rounded to one decimal.
            // From 0.7 s, minus gives max(0.5, 0.2) = 0.5 s, and from 2.0 s, plus gives 2.5 s.
            // checkPierce is false, so length changes skip the segment comparison.
            adjusted.Add((Str.Edit_LengthMinus, "edit_len_minus", () => EditOpAsync(Str.Edit_Len(track!, index), $"{track}/{index}", $"{dur:0.0}s", $"{Math.Max(0.5, dur - 0.5):0.0}s",
                    s => SceneEdit.SetParam(s, 0, track!, index, "duration_s", Math.Round(Math.Max(0.5, dur - 0.5), 1)), checkPierce: false)));
            adjusted.Add((Str.Edit_LengthPlus, "edit_len_plus", () => EditOpAsync(Str.Edit_Len(track!, index), $"{track}/{index}", $"{dur:0.0}s", $"{dur + 0.5:0.0}s",
                    s => SceneEdit.SetParam(s, 0, track!, index, "duration_s", Math.Round(dur + 0.5, 1)), checkPierce: false)));
            EditBlockControls.Children.Add(ButtonGrid(adjusted, 2));
            // The strength slider runs from 0.1 to 1 and starts at the stored weight.
            AddSlider("強さ", Str.Edit_Strength, "weight", 0.1, 1, weight,
                   blk.Name, sel);
        }
        else
        {
            // The motion is looked up by name. When nothing matches, info is null, so only shift,
            // reset and delete are offered.
            var info = _motions.FirstOrDefault(m => m.Name == blk.Name);
            if (info?.Side?.Mirror == true)
            {
                // Flips the stored side. Any value other than "left", including a missing side,
                // becomes "left".
                var cur = blkNode["side"]?.GetValue<string>();
                var next = cur == "left" ? "right" : "left";
                adjusted.Add((Str.Edit_Mirror, "edit_mirror", () => EditOpAsync(Str.Edit_LeftRight, $"{track}/{index}", cur ?? "", next,
                    s => SceneEdit.SetParam(s, 0, track!, index, "side", next))));
            }
            // Passing null intensity returns the block to automatic intensity. The log records the
            // block path as the after-value.
            adjusted.Add((Str.Edit_ResetAuto, "edit_auto", () => EditOpAsync(Str.Edit_DefaultAuto, $"{track}/{index}", "追加指定", $"{track}/{index}",
                s => SceneEdit.SetParam(s, 0, track!, index, "intensity", null))));
            EditBlockControls.Children.Add(ButtonGrid(adjusted, 2));
            var intensity = info?.Params?.Intensity;
            if (intensity is not null)
            {
                // The range and fallback come from the motion's intensity parameter, but a stored
                // numeric value takes precedence.
                AddSlider("大きさ", Str.Edit_Size, "intensity", intensity.Min, intensity.Max,
                          blkNode["intensity"] is System.Text.Json.Nodes.JsonValue iv && iv.TryGetValue<double>(out var ivv) ? ivv : intensity.Default,
                          blk.Name, sel);
            }
            var speed = info?.Params?.Speed;
            if (speed is not null)
            {
                AddSlider("速さ", Str.Edit_Speed, "speed", speed.Min, speed.Max,
                          blkNode["speed"] is System.Text.Json.Nodes.JsonValue sv && sv.TryGetValue<double>(out var svv) ? svv : speed.Default,
                          blk.Name, sel);
            }
        }
        var deleteBtn = new Button
        {
            Text = Str.Edit_Delete, FontSize = 15, Padding = new Thickness(6, 4),
            AutomationId = "edit_delete", BackgroundColor = Theme.Danger, TextColor = Colors.White
        };
        // Clears the selection before the edit so the rebuilt panel does not point at this track
        // and index. clearSelection clears it again once the edit is accepted.
        deleteBtn.Clicked += async (_, _) =>
        {
            _editSel = null;
            await EditOpAsync(Str.Edit_DeleteTarget(track!, index), $"{track}/{index}", "あり", "なし",
                s => SceneEdit.Remove(s, 0, track!, index),
                clearSelection: true);
        };
        EditBlockControls.Children.Add(deleteBtn);
    }

    // スライダー: ドラッグ中は表示だけ変え、離したときに編集として保存する。
    void AddSlider(string label, string shown, string key, double min, double max,
                   double value, string target, (string Track, int Index) sel)
    {
        // Shows the value with two decimals. The fixed width keeps the slider column steady while
        // the text changes.
        var lbl = new Label { Text = $"{shown} {value:0.00}", FontSize = 15, VerticalOptions = LayoutOptions.Center, WidthRequest = 80 };
        var sl = new Slider { Minimum = min, Maximum = max, AutomationId = "edit_slider_" + key };
        // Sets the flag around the initial assignment so the ValueChanged handler ignores it. Only
        // user changes rewrite the label.
        _editSliderFromCode = true; sl.Value = value; _editSliderFromCode = false;
        sl.ValueChanged += (_, ev) => { if (!_editSliderFromCode) lbl.Text = $"{shown} {ev.NewValue:0.00}"; };
        // Only releasing the slider saves an edit. The value is rounded to two decimals, so a drag
        // ending at 0.734 saves 0.73. The task is stored in _uiTask, as the other edit entry
        // points do.
        sl.DragCompleted += async (_, _) =>
        {
            var v0 = Math.Round(sl.Value, 2);
            await (_uiTask = EditOpAsync(label, target, $"{value:0.00}", $"{v0:0.00}",
                s => SceneEdit.SetParam(s, 0, sel.Track, sel.Index, key, v0)));
        };
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 4 };
        grid.Add(lbl, 0, 0); grid.Add(sl, 1, 0);
        EditBlockControls.Children.Add(grid);
    }

    /// <summary>
    /// Selecting a sentence drops any block selection. The clock jumps only if the player knows the
    /// marker's time, and the selection is logged as accepted. Completes synchronously.
    /// </summary>
    private Task SelectSentenceAsync(string marker)
    {
        _editSelMarker = marker;
        _editSel = null;
        if (_player?.Source.Markers.TryGetValue(marker, out var t) == true) JumpEditClock(t);
        LogEdit("文を選ぶ", marker, "", "", true, "");
        RebuildEditPanel();
        return Task.CompletedTask;
    }

    private Task SelectBlockAsync(string track, int index)
    {
        _editSel = (track, index);
        _editSelMarker = null;
        var times = SceneEdit.EntryTimes(EditJson, 0, track);
        // Jumps only when the index lies within the track's entry times and that entry has a
        // resolved time.
        if (index < times.Count && times[index] is { } at) JumpEditClock(at);
        LogEdit("ブロックを選ぶ", $"{track}/{index}", "", "", true, "");
        RebuildEditPanel();
        return Task.CompletedTask;
    }

    // 再生中なら止めてから、指定の時刻へ移る。
    void JumpEditClock(double t)
    {
        // Stops playback and resets the button to Play before moving. The target is clamped into
        // the clip, so 12.0 in a 10 s clip becomes 10, and _lastCut is reset.
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        _clock = Math.Clamp(t, 0, _player!.LengthSeconds);
        _lastCut = null;
    }

    /// <summary>
    /// A selected block has priority and its motion is replaced in place. With a sentence selected,
    /// the full_body entry anchored to that marker is replaced, or a new motion is placed at the
    /// marker if none is anchored. With nothing selected, nothing happens.
    /// </summary>
    Task PlaceOrReplaceMotionAsync(string motion)
    {
        string disp = _motions.FirstOrDefault(m => m.Name == motion)?.DisplayName(MotionLang) ?? motion;
        if (_editSel is { } s)
            return _uiTask = EditOpAsync("入れ替える", $"{s.Item1}/{s.Item2}", "", disp,
                j => SceneEdit.Replace(j, 0, s.Item1, s.Item2, motion, _motions, _scene!.MorphNames));
        if (_editSelMarker is { } marker)
        {
            int i = MarkerEntryIndex("full_body", marker);
            return _uiTask = i >= 0
                ? EditOpAsync("文の動きを入れ替える", marker, "", disp,
                    j => SceneEdit.Replace(j, 0, "full_body", i, motion, _motions, _scene!.MorphNames))
                : EditOpAsync("文に動きを置く", marker, "", disp,
                    j => SceneEdit.PlaceMotion(j, 0, motion, SceneEdit.Time.Of(marker, 0), _motions));
        }
        return Task.CompletedTask;
    }

    // 表情の置く入口: 表情ブロックを選んでいれば入れ替え、文を選んでいればそこへ置く。
    Task PlaceOrReplaceExprAsync(string expr)
    {
        string disp = SceneEdit.ExprDisplay.GetValueOrDefault(expr, expr);
        // Only a selected face block is replaced. With a block on another track selected, no
        // marker is set, so the call does nothing.
        if (_editSel is { } s && s.Item1 == "face")
            return _uiTask = EditOpAsync("表情を入れ替える", $"{s.Item1}/{s.Item2}", "", disp,
                j => SceneEdit.Replace(j, 0, s.Item1, s.Item2, expr, _motions, _scene!.MorphNames));
        if (_editSelMarker is { } marker)
            return _uiTask = EditOpAsync("文に表情を置く", marker, "", disp,
                j => SceneEdit.PlaceExpr(j, 0, expr, SceneEdit.Time.Of(marker, 0), _scene!.MorphNames));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the index of the first entry whose "at" object names the marker. Returns -1 when the
    /// track is absent or nothing matches, and entries without an "at" object never match.
    /// </summary>
    int MarkerEntryIndex(string track, string marker)
    {
        var arr = JsonNode.Parse(EditJson, documentOptions: new JsonDocumentOptions
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!["actors"]?[0]?["tracks"]?[track] as JsonArray;
        if (arr is null) return -1;
        for (int i = 0; i < arr.Count; i++)
            if (arr[i]?["at"] is JsonObject at && at["marker"]?.GetValue<string>() == marker) return i;
        return -1;
    }

    private async void OnEditUndoClicked(object? sender, EventArgs e) => await (_uiTask = EditMoveAsync(-1));
    private async void OnEditRedoClicked(object? sender, EventArgs e) => await (_uiTask = EditMoveAsync(+1));
    /// <summary>
    /// Only starts playback. While already running, the click does nothing.
    /// </summary>
    private void OnEditPlayClicked(object? sender, EventArgs e) { if (!_running) OnPlayClicked(sender, e); }
    private void OnEditStopClicked(object? sender, EventArgs e) => OnStopClicked(sender, e);

    /// <summary>
    /// Shares the busy flag with EditOpAsync, so only one edit or history step runs at a time. The
    /// finally block re-enables the panel even after an exception.
    /// </summary>
    async Task EditMoveAsync(int delta)
    {
        if (_editBusy) return;
        _editBusy = true; EditPanel.IsEnabled = false;
        try { await EditMoveCoreAsync(delta); }
        finally { _editBusy = false; EditPanel.IsEnabled = true; }
    }

    async Task EditMoveCoreAsync(int delta)
    {
        var segsBefore = _player!.Segments.ToList();
        // Reads the tempo before and after the step. A timing change is detected only when both
        // reads succeed.
        var songBefore = _openSceneJson is { } s ? NorroRia.Audio.SongTempo.Read(s) : null;
        var r = await MoveEditAsync(delta);
        LogEdit(delta < 0 ? "取り消し" : "やり直し", "", "", "", r.Accepted, r.Refusal ?? string.Join(" / ", r.Problems));
        // The block selection is cleared whether or not the step was accepted, while a selected
        // sentence is kept.
        _editSel = null; ShowEditOutcome(r);
        var songAfter = _openSceneJson is { } s2 ? NorroRia.Audio.SongTempo.Read(s2) : null;
        // テンポか最初の拍の時刻が変わったときは、印を付け直さずに消す
        bool timingChanged = songBefore is not null && songAfter is not null
            && (songBefore.Tempo != songAfter.Tempo || songBefore.FirstBeatSeconds != songAfter.FirstBeatSeconds);
        // On an accepted step with unchanged timing, segments are compared against the snapshot.
        // When the timing changed, the status instead shows the old and new tempo and bar counts.
        if (r.Accepted && !timingChanged) await CheckPierceAsync(segsBefore);
        else if (r.Accepted) { _pierceMarks.Clear(); EditStatus.Text = Str.Edit_TempoDone(songBefore!.Tempo, songAfter!.Tempo, songBefore.Bars, songAfter.Bars); }
        RebuildEditPanel();
    }

    /// <summary>
    /// 直した後の区画を直す前と比べ、消えた区画の印を外し、新しい動きの区画だけ手が胴を通らないかを見る。
    /// 区画の時間帯（SegmentWindow）を 0.1 秒ごとに姿勢へ当て、左右の手（指の骨の真ん中）が背骨の線
    /// （Root〜Head）から PierceTorsoRadiusM より内に入った一番深い所を印にする。見終わったら姿勢を今の時刻へ戻す。
    /// </summary>
    async Task CheckPierceAsync(IReadOnlyList<ScenePlayer.Segment> segsBefore)
    {
        if (_player is null || _animator is null || !_scene.HasBody) return;
        var oldKeys = segsBefore.Select(SegKey).ToHashSet();
        var nowKeys = _player.Segments.Select(SegKey).ToHashSet();
        foreach (var gone in _pierceMarks.Keys.Where(k => IsGone(k, nowKeys)).ToList())
            _pierceMarks.Remove(gone);
        var fresh = _player.Segments.Where(s => IsNewSegment(s, oldKeys)).ToList();
        if (fresh.Count == 0) return;
        EditStatus.Text = Str.Edit_CheckingPierce;
        await Task.Yield();
        int marked = 0;
        foreach (var seg in fresh)
        {
            var (from, to) = SegmentWindow(_player, seg);
            double worst = 0, worstAt = 0;
            string worstHand = "";
            for (double t = from; t <= to + 1e-6; t += 0.1)
            {
                _animator.Apply(_player.Evaluate(t));
                ApplyScenePlace(_scene, _player, t);
                _scene.ApplyBodyPoseNow();
                if (BoneAt("Root") is not { } root || BoneAt("Head") is not { } head) continue;
                foreach (var (side, label) in new[] { ("_R", Str.Edit_RightHand), ("_L", Str.Edit_LeftHand) })
                {
                    var pts = new[] { "Index", "Middle", "Ring", "Little" }
                        .Select(f => BoneAt(f + "_bone2" + side)).OfType<System.Numerics.Vector3>().ToList();
                    if (pts.Count == 0) continue;
                    var hand = pts.Aggregate(System.Numerics.Vector3.Zero, (a, b) => a + b) / pts.Count;
                    // 背骨の線へいちばん近い点までの距離
                    var axis = head - root;
                    float k = Math.Clamp(System.Numerics.Vector3.Dot(hand - root, axis) / MathF.Max(1e-6f, axis.LengthSquared()), 0f, 1f);
                    double depth = PierceTorsoRadiusM - System.Numerics.Vector3.Distance(hand, root + axis * k);
                    if (depth > worst) { worst = depth; worstAt = t; worstHand = label; }
                }
            }
            if (worst <= 0) continue;
            _pierceMarks[SegKey(seg)] = Str.Edit_PierceMark(worstHand, NorroRia.Bake.PierceCheck.PartOf("Spine"), worstAt,
                string.Create(Inv, $"{worst * 100:0.0}cm"));
            marked++;
        }
        // 見るために動かした姿勢を今の時刻へ戻す
        _animator.Apply(_player.Evaluate(_clock));
        ApplyScenePlace(_scene, _player, _clock);
        _scene.ApplyBodyPoseNow();
        string what = string.Join("・", fresh.Select(s => s.Motion).Distinct());
        EditStatus.Text = marked > 0 ? Str.Edit_PlacedPierce(what) : Str.Edit_PlacedNoPierce(what);
        Log($"[EditUI] 貫通の確かめ：新しい区画 {fresh.Count}・印 {marked}（{string.Join(" / ", _pierceMarks.Values)}）");

        System.Numerics.Vector3? BoneAt(string name) =>
            _scene.BoneNodes.TryGetValue(name, out var h) && RbfxMauiHost.Native.RbfxBridge.NodeGetWorldPosition(h, out var p) == 0
                ? new System.Numerics.Vector3(p.X, p.Y, p.Z) / Cm : null;
    }

    // 編集操作の入口。前の操作の途中なら受けない。
    // sync は拍の時刻を替える操作（取り消し・やり直しと同じく、貫通の印は付け直さずに消す）、select が偽ならブロックの選びを外す。
    async Task EditOpAsync(string what, string target, string before, string after,
                           Func<string,SceneEdit.Result> op, bool clearSelection = false, bool checkPierce = true,
                           bool sync = false, bool select = true)
    {
        // A second edit that arrives while one is running is logged and dropped, not queued.
        if (_editBusy) { Log("[EditUI] 前の操作の途中なので「" + what + "」は受けない"); return; }
        _editBusy = true; EditPanel.IsEnabled = false;
        if (sync) _pierceMarks.Clear();
        try { await EditOpCoreAsync(what, target, before, after, op, clearSelection || !select, checkPierce && !sync); }
        finally { _editBusy = false; EditPanel.IsEnabled = true; }
    }

    async Task EditOpCoreAsync(string what, string target, string before, string after,
                               Func<string,SceneEdit.Result> op, bool clearSelection, bool checkPierce = true)
    {
        // Snapshot of the segments before the edit, which CheckPierceAsync compares with the new
        // ones after acceptance.
        var segsBefore = _player!.Segments.ToList();
        var r = await ApplyEditAsync(op);
        LogEdit(what, target, before, after, r.Accepted, r.Refusal ?? string.Join(" / ", r.Problems));
        ShowEditOutcome(r);
        if (r.Accepted)
        {
            // After acceptance, the clock follows the selection: to the block's entry time if that
            // entry still has one, otherwise to the selected sentence's marker time.
            if (clearSelection) _editSel = null;
            if (checkPierce) await CheckPierceAsync(segsBefore);
            // 選んでいるブロックか文の時刻へ移る
            if (_editSel is { } s && SceneEdit.EntryTimes(EditJson, 0, s.Item1) is var ts && s.Item2 < ts.Count && ts[s.Item2] is { } at) JumpEditClock(at);
            else if (_editSelMarker is { } m && _player.Source.Markers.TryGetValue(m, out var t)) JumpEditClock(t);
        }
        // The panel is rebuilt even when the edit was refused, so it reflects the current
        // EditJson.
        RebuildEditPanel();
    }

    // 編集の結果を出す: 受けたときは消し、断ったときは理由を並べる
    void ShowEditOutcome(EditOutcome o)
    {
        if (o.Accepted) { EditProblems.IsVisible = false; return; }
        // A single Refusal message takes the place of the problem list. Otherwise every problem is
        // shown on its own line.
        var lines = o.Refusal is { } rf ? new[] { rf } : o.Problems.ToArray();
        EditProblems.Text = Str.Edit_CannotPlace(string.Join("\n", lines.Select(Humanize)));
        EditProblems.IsVisible = true;
    }

    // 理由の中の「識別子」を表示名に置き換える。
    string Humanize(string text)
    {
        // Checks each 「…」-quoted name against track names, then expression names, then motion
        // names. A name found in none of them keeps its original text.
        return Regex.Replace(text, "「([^」]+)」", m =>
        {
            string name = m.Groups[1].Value;
            if (SceneEdit.TrackDisplay.TryGetValue(name, out var t)) return "「" + t + "」";
            if (SceneEdit.ExprDisplay.TryGetValue(name, out var x)) return "「" + x + "」";
            var motion = _motions.FirstOrDefault(i => i.Name == name);
            return motion is not null ? "「" + motion.DisplayName(MotionLang) + "」" : m.Value;
        });
    }

    /// <summary>
    /// Culture-invariant key for one segment. Start and fade-in are fixed to three decimals and
    /// intensity to at most three, so values equal at that precision give equal keys.
    /// </summary>
    static string SegKey(ScenePlayer.Segment s) =>
        string.Create(Inv, $"{s.Track}|{s.Layer}|{s.Motion}|{s.Mirror}|{s.Start:0.000}|{s.FadeIn:0.000}|{s.Intensity:0.###}");

    // 編集の記録を、開いているシーンの横の edit_log.tsv へ1行ずつ書く。
    void LogEdit(string op, string target, string before, string after, bool accepted, string reason)
    {
        // Nothing is logged while no scene is open.
        if (_openSceneId is null) return;
        // The log sits beside the scene file. A write failure is logged and swallowed, so the edit
        // itself never fails because of the log.
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(SceneFilePath(_openSceneId))!, "edit_log.tsv");
            // The header is written only when the file is first created. Tabs and newlines in
            // fields become spaces, so each edit stays one eight-column row.
            if (!File.Exists(path))
                File.WriteAllText(path, "time\telapsed_s\top\ttarget\tbefore\tafter\taccepted\treason\n");
            string C(string s) => s.Replace('\t', ' ').Replace('\n', ' ');
            // Columns hold a local timestamp with offset, seconds on _editPanelWatch to one
            // decimal, and 1 or 0 for accepted.
            File.AppendAllText(path, string.Join('\t',
                DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", Inv),
                _editPanelWatch.Elapsed.TotalSeconds.ToString("0.0", Inv),
                C(op), C(target), C(before), C(after), accepted ? "1" : "0",
                C(reason)) + "\n");
        }
        catch (Exception ex) { Log($"[EditUI] 記録を書けない: {ex.Message}"); }
    }

    async Task EditUiCheckAsync()
    {
        // Any exception is logged together with the closing line, so the check's log always ends
        // with its end marker.
        try { await EditUiCheckCoreAsync(); }
        catch (Exception e) { Log($"[EditUI] 例外: {e}"); Log("[EditUI] ===== 編集画面の確認 終了 ====="); }
    }
}
