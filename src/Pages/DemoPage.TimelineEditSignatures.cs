/*
 * Counts clipped text in the caption timing area and captures the edit panel to PNG files. It also
 * builds string signatures of lip gates, segments and camera cues across the lead and crowd
 * players, and compares caption start/end maps taken at different moments. Timeline edits are
 * closures that capture the selected block's track and index and hand a SceneEdit call to
 * EditOpAsync, so an edit runs only when the returned delegate or handler fires. The signatures
 * and caption maps let callers compare state before and after an edit by string or key equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>字幕の時刻の区画の字の欠けを数え、編集の画面全体の欠けは参考として記し、画面を撮って保存する。
    /// 字幕の時刻の区画の欠けの数を返す。</summary>
    private async Task<int> CheckLineTimingShotAsync(string tag, string shotDir)
    {
        // Only the caption timing area's count is accumulated and returned; the whole-panel count
        // is logged for reference and never added.
        int clipped = 0;
        try
        {
            // Waits 512 ms before counting and capturing.
            await Task.Delay(512);
            clipped += ChromeCheck.LogClipped(EditLineTiming, "字幕の時刻の区画（" + tag + "）", "[LineTiming]", null);
            int outside = ChromeCheck.LogClipped(EditPanel, "参考：編集の画面全体（" + tag + "）", "[LineTiming] 参考", null);
            if (outside > 0)
                Log($"[LineTiming] 参考：編集の画面全体の字の欠け {outside}（字幕の時刻の区画の外。前からある所）");
            // The screenshot is taken of EditPanel's parent; if that is not a VisualElement no
            // image is saved, but the clip count is still returned.
            if (EditPanel.Parent is not VisualElement host) return clipped;
            var shot = await host.CaptureAsync();
            if (shot == null) return clipped;
            await using var src = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
            // File.Create replaces an existing file, so reusing a tag overwrites the earlier
            // screenshot.
            await using var dst = File.Create(Path.Combine(shotDir, "画面_" + tag + ".png"));
            await src.CopyToAsync(dst);
        }
        catch (Exception e)
        {
            // Any failure in counting, capture or writing is only logged, and the count gathered
            // so far is still returned.
            Log("[LineTiming] 画（" + tag + "）: " + e.Message);
        }
        return clipped;
    }

    /// <summary>主役と、主役と別の演者の一覧。</summary>
    private List<(string Id, ScenePlayer Player)> AllPlayers() =>
        new List<(string Id, ScenePlayer Player)> { ("a1", _player) }
            .Concat(_crowd.Where(x => !ReferenceEquals(x.Player, _player)).Select(x => (x.Id, x.Player)))
            .ToList();

    /// <summary>字幕の始端・終端（字幕の種類だけ）。</summary>
    private Dictionary<string, (double, double)> CaptionTimes() =>
        _player.Captions.Where(c => c.Kind == "caption").ToDictionary(c => c.Id, c => (c.Start, c.End));

    /// <summary>
    /// Produces "id:start-end;start-end|…" with three decimals in the given culture. For example,
    /// lead a1 with one window (1.2, 1.5) gives "a1:1.200-1.500". Windows from every gate key are
    /// flattened in dictionary enumeration order.
    /// </summary>
    private static string LipGateSignature(List<(string Id, ScenePlayer Player)> players, CultureInfo inv) =>
        string.Join("|", players.Select(p => p.Id + ":" + string.Join(";",
            p.Player.LipGates.SelectMany(g => g.Value.Select(w => string.Create(inv, $"{w.Item1:0.000}-{w.Item2:0.000}"))))));

    /// <summary>
    /// Uses the same id-prefixed layout, with each segment reduced to its SegKey.
    /// </summary>
    private static string SegmentSignature(List<(string Id, ScenePlayer Player)> players) =>
        string.Join("|", players.Select(p => p.Id + ":" + string.Join(";", p.Player.Segments.Select(SegKey))));

    /// <summary>
    /// Covers only the lead player's camera cues, formatted as at/actor/frame/view with at to three
    /// decimals.
    /// </summary>
    private string CameraSignature(CultureInfo inv) =>
        string.Join(";", _player.Source.Camera.Select(c => string.Create(inv, $"{c.At:0.000}/{c.ActorId}/{c.Frame}/{c.View}")));

    /// <summary>今の行・前の行以外で時刻が変わった字幕か。</summary>
    private static bool CaptionMoved(string key, string lineCueId, string prevCueId,
        Dictionary<string, (double, double)> cap0, Dictionary<string, (double, double)> cap1)
    {
        // The current and previous line cues are excluded. Any other key must exist in both maps,
        // or the indexer throws KeyNotFoundException.
        if (key != lineCueId && key != prevCueId)
            return cap0[key] != cap1[key];
        return false;
    }

    /// <summary>
    /// Throws if kv.Key is absent from cap0.
    /// </summary>
    private static bool CaptionUnchanged(KeyValuePair<string, (double, double)> kv, Dictionary<string, (double, double)> cap0) =>
        cap0[kv.Key] == kv.Value;

    /// <summary>
    /// True when capB's start is capA's start minus 0.5, within 1e-6. For example,
    /// with capA at 2.0, capB must sit one step earlier.
    /// </summary>
    private static bool ShiftedByStep(string key, Dictionary<string, (double, double)> capB, Dictionary<string, (double, double)> capA) =>
        Math.Abs(capB[key].Item1 - capA[key].Item1 + 0.5) < 1e-06;

    /// <summary>
    /// A key missing from capSaved counts as a mismatch rather than throwing; both start and end
    /// must agree within 1e-6.
    /// </summary>
    private static bool MatchesSaved(KeyValuePair<string, (double, double)> kv, Dictionary<string, (double, double)> capSaved) =>
        capSaved.TryGetValue(kv.Key, out var saved)
            && Math.Abs(saved.Item1 - kv.Value.Item1) < 1e-06
            && Math.Abs(saved.Item2 - kv.Value.Item2) < 1e-06;

    /// <summary>演者の全身の動作を差し替える。</summary>
    private SceneEdit.Result ReplaceFullBody(string j, int actor, int entry, string motion) =>
        SceneEdit.Replace(j, actor, "full_body", entry, motion, _motions, _scene.MorphNames);

    private static bool IsActor(ExtraActor x, string actorId) => x.Id == actorId;

    /// <summary>
    /// Matches only layer-0 segments of the given motion whose start equals a0 within 1e-6.
    /// </summary>
    private static bool IsBaseSegment(ScenePlayer.Segment s, string motion, double a0) =>
        s.Layer == 0 && s.Motion == motion && Math.Abs(s.Start - a0) < 1e-06;

    /// <summary>字幕の印に付いた効果の名前。</summary>
    private IEnumerable<string> CueEffects(KeyValuePair<string, JsonNode?> kv, ScenePlayer.CaptionCue c) =>
        (kv.Value as JsonArray ?? new JsonArray())
            .Where(e => (e?["at"] as JsonObject)?["marker"]?.GetValue<string>() == c.Id)
            .Select(CaptionEffectText);

    /// <summary>印を押すとその文を選ぶ。</summary>
    private EventHandler MarkerTapped(string marker) =>
        async (_, _) => await (_uiTask = SelectSentenceAsync(marker));

    /// <summary>
    /// When the entry has no motion field, the comparison is against null and fails for any
    /// non-null name.
    /// </summary>
    private static bool IsEntryMotion(MotionLibrary.Info m, JsonNode e) =>
        m.Name == e["motion"]?.GetValue<string>();

    private static bool IsSelectedBlock(EditBlock b, (string Track, int Index) sel) =>
        b.Track == sel.Track && b.Index == sel.Index;

    /// <summary>
    /// Shifts the selected block on actor 0 by 0.5 s earlier. Nothing is edited until the returned
    /// delegate is invoked.
    /// </summary>
    private Func<Task> ShiftEarlier(EditBlock blk, (string Track, int Index) sel) =>
        () => EditOpAsync("ずらす", blk.Name, "", "−0.5 秒",
            j => SceneEdit.Shift(j, 0, sel.Track, sel.Index, -0.5), false, true);

    private Func<Task> ShiftLater(EditBlock blk, (string Track, int Index) sel) =>
        () => EditOpAsync("ずらす", blk.Name, "", "＋0.5 秒",
            j => SceneEdit.Shift(j, 0, sel.Track, sel.Index, 0.5), false, true);

    /// <summary>速さ・強さ・左右の指定を外して、おまかせに戻す。</summary>
    private Func<Task> ResetParams(EditBlock blk, (string Track, int Index) sel) =>
        () => EditOpAsync("おまかせ", blk.Name, "", "", j =>
        {
            // Each clear works on the JSON returned by the previous step. The first failed result
            // is returned, and later parameters are left untouched.
            var r = SceneEdit.SetParam(j, 0, sel.Track, sel.Index, "speed", null);
            if (r.Ok) r = SceneEdit.SetParam(r.Json, 0, sel.Track, sel.Index, "intensity", null);
            if (r.Ok) r = SceneEdit.SetParam(r.Json, 0, sel.Track, sel.Index, "side", null);
            return r;
        }, false, true);

    /// <summary>
    /// Stores the running edit in _uiTask before awaiting it. Removal passes true for the first
    /// flag, unlike the shift and length edits.
    /// </summary>
    private EventHandler RemoveBlockTapped(EditBlock blk, (string Track, int Index) sel) =>
        async (_, _) => await (_uiTask = EditOpAsync("消す", blk.Name, blk.Name, "",
            j => SceneEdit.Remove(j, 0, sel.Track, sel.Index), true, true));

    /// <summary>
    /// The new duration never drops below 0.5: d=2.0 gives 1.5, and d=0.8 gives 0.5. Both labels
    /// show one decimal.
    /// </summary>
    private Func<Task> Shorten(EditBlock blk, (string Track, int Index) sel, double d) =>
        () => EditOpAsync("長さ", blk.Name, $"{d:0.0}", $"{Math.Max(0.5, d - 0.5):0.0}",
            j => SceneEdit.SetParam(j, 0, sel.Track, sel.Index, "duration_s", (JsonNode)Math.Max(0.5, d - 0.5)), false, true);

    /// <summary>
    /// Lengthening has no upper limit: d=2.0 gives 2.5.
    /// </summary>
    private Func<Task> Lengthen(EditBlock blk, (string Track, int Index) sel, double d) =>
        () => EditOpAsync("長さ", blk.Name, $"{d:0.0}", $"{d + 0.5:0.0}",
            j => SceneEdit.SetParam(j, 0, sel.Track, sel.Index, "duration_s", (JsonNode)(d + 0.5)), false, true);

    /// <summary>
    /// A null current side is shown as そのまま; next is written as a string node.
    /// </summary>
    private Func<Task> SetSide(EditBlock blk, (string Track, int Index) sel, string? cur, string next) =>
        () => EditOpAsync("左右", blk.Name, cur ?? "そのまま", next,
            j => SceneEdit.SetParam(j, 0, sel.Track, sel.Index, "side", (JsonNode?)next), false, true);

    private static bool IsGone(string key, HashSet<string> nowKeys) => !nowKeys.Contains(key);

    /// <summary>
    /// A segment counts as new when its SegKey is not among the keys taken earlier.
    /// </summary>
    private static bool IsNewSegment(ScenePlayer.Segment s, HashSet<string> oldKeys) => !oldKeys.Contains(SegKey(s));

    /// <summary>区画の始まりからフェードインの終わりまでに余白を足した時間帯（長さの内に収める）。</summary>
    private static (double, double) SegmentWindow(ScenePlayer player, ScenePlayer.Segment s) =>
        (Math.Max(0d, s.Start - EditWindowPadSeconds),
         Math.Min(player.LengthSeconds, s.Start + s.FadeIn + EditWindowPadSeconds));

    /// <summary>編集の区画とタイムラインを撮って保存する。撮るのにかかった時間を計る。</summary>
    private async Task SaveEditShotAsync(string tag, string shotDir, Stopwatch shotWatch)
    {
        // The stopwatch is started and stopped but never reset, so its elapsed time accumulates
        // across calls.
        shotWatch.Start();
        try
        {
            await Task.Delay(512);
            // Returns without logging when the parent is not a VisualElement, unlike the
            // failed-capture case below.
            if (EditPanel.Parent is not VisualElement host) return;
            var shot = await host.CaptureAsync();
            if (shot == null)
            {
                Log("[EditUI] 区画の画（" + tag + "）を撮れない");
                return;
            }
            await using var src = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
            await using var dst = File.Create(Path.Combine(shotDir, "画面_" + tag + ".png"));
            await src.CopyToAsync(dst);
            // The timeline is captured only after the panel image is saved; a missing timeline
            // image is skipped silently.
            var timeline = await EditTimeline.CaptureAsync();
            if (timeline != null)
            {
                await using var ts = await timeline.OpenReadAsync(ScreenshotFormat.Png, 100);
                await using var td = File.Create(Path.Combine(shotDir, "画面_" + tag + "_タイムライン.png"));
                await ts.CopyToAsync(td);
            }
        }
        catch (Exception e)
        {
            Log("[EditUI] 区画の画（" + tag + "）: " + e.Message);
        }
        finally
        {
            // Stops in finally so early returns and exceptions still end the timing.
            shotWatch.Stop();
        }
    }
}
