/*
 * Runs timed audio checks and panel walks on the preview page. RunAudioCheckStepAsync runs an optional
 * seek action from the Seek helpers and lets the scene play for a set wall-clock time while rows
 * build up in _soundLog. It then pauses audio and hands a copy of the rows to ReportAudioCheck,
 * which groups them by clip and summarizes offsets in milliseconds. WalkPanelAsync counts visible
 * buttons shorter than 44 and clipped text, then saves a PNG of RootGrid. The last helpers clone a
 * sample actor's appearance and set its makeup.
 */
using System.Text.Json.Nodes;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Button = Microsoft.Maui.Controls.Button;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 場面を一定の長さだけ鳴らし、鳴った録音ごとのずれを記録する。
    private async Task RunAudioCheckStepAsync(System.Globalization.CultureInfo inv, string label, Action? act, double playSeconds)
    {
        // The seek runs before from is read, so the report starts from the scene time after the
        // seek.
        act?.Invoke();
        double from = _clock;
        // The log is cleared before _running is set, so rows from an earlier check stay out of
        // this report.
        _soundLog.Clear();
        double wallStart = _wall.Elapsed.TotalSeconds;
        _running = true;
        // A value of 2.5 seconds waits 2500 ms, and the cast drops any fraction of a millisecond.
        await Task.Delay((int)(playSeconds * 1000.0));
        _running = false;
        PauseAudio();
        // ToList makes a new list, so the report reads a fixed set of rows.
        ReportAudioCheck(inv, label, from, _soundLog.ToList(), _wall.Elapsed.TotalSeconds - wallStart);
        await Task.Delay(250);
    }

    private void ReportAudioCheck(System.Globalization.CultureInfo inv, string label, double from,
                                  IReadOnlyList<(double Scene, string ClipId, double Offset, bool IsParent)> rows,
                                  double wallS)
    {
        Log(string.Create(inv, $"[AudioCheck] {label}：{from:0.000} 秒から 壁時計 {wallS:0.00} 秒で場面の {_clock:0.000} 秒まで"));
        // Groups keep the order in which each clip first appears, and the first and last rows of a
        // group give its scene span.
        foreach (var group in rows.GroupBy(r => r.ClipId))
        {
            var frames = group.ToList();
            // Offsets are kept in seconds, so 0.012 becomes 12.0 ms here.
            var parent = frames.Where(r => r.IsParent).Select(r => r.Offset * 1000.0).ToList();
            var notParent = frames.Where(r => !r.IsParent).Select(r => r.Offset * 1000.0).ToList();
            Log(string.Create(inv,
                $"[AudioCheck]   {group.Key,-22} 鳴っている {frames.Count} フレーム（場面 {frames[0].Scene:0.000}〜{frames[frames.Count - 1].Scene:0.000} 秒）／親の間 {FormatOffsets(inv, parent)}／親でない間 {FormatOffsets(inv, notParent)}"));
        }
        if (rows.Count == 0)
        {
            Log("[AudioCheck]   鳴っている録音なし");
        }
    }

    private static string FormatOffsets(System.Globalization.CultureInfo inv, List<double> v)
    {
        // This returns early because Average, Min and Max throw on an empty list.
        if (v.Count == 0) return "なし";
        // The format always shows a sign, so a result of 1.26 from SecondsToMs prints as +1.3.
        return string.Create(inv,
            $"{v.Count} フレーム・平均 {SecondsToMs(v.Average()):+0.0;-0.0;0.0}ms・最小 {SecondsToMs(v.Min()):+0.0;-0.0;0.0}ms・最大 {SecondsToMs(v.Max()):+0.0;-0.0;0.0}ms");
    }

    private static string FormatSoundRow(System.Globalization.CultureInfo inv, (double Scene, string ClipId, double Offset, bool IsParent) r)
    {
        // Fields are joined with commas, so the culture passed in must not use a comma as its
        // decimal mark.
        return string.Create(inv, $"{r.Scene:0.0000},{r.ClipId},{r.Offset * 1000.0:0.00},{(r.IsParent ? 1 : 0)}");
    }

    private static bool IsRowOf(SceneSound s, (double Scene, string ClipId, double Offset, bool IsParent) r)
    {
        return r.ClipId == s.Clip.Id;
    }

    private static IEnumerable<(SceneSound, SceneSound)> OverlapsWith(List<SceneSound> speech, SceneSound d)
    {
        // The test is strict, so a clip that ends exactly where another starts does not count as
        // overlapping.
        return speech.Where(s => d.Clip.At < s.End && d.End > s.Clip.At).Select(s => (d, s));
    }

    private void SeekScene(double t)
    {
        // Seeking goes through the slider handler, with a null sender and 0.0 as the old value.
        OnSceneSliderChanged(null, new ValueChangedEventArgs(0.0, t));
    }

    private Action SeekPastStart(SceneSound s) => () => SeekScene(s.Clip.At + 1.0);

    private Action SeekBeforeStart(SceneSound s) => () => SeekScene(s.Clip.At - 0.3);

    private Action SeekIntoGap(SceneSound s) => () => SeekScene(s.Clip.At + 1.0);

    private Action SeekNearEnd(SceneSound s) => () => SeekScene(s.End - 0.5);

    /// <summary>
    /// If the two clips start at 10.0 and 12.0, this seeks to 11.5.
    /// </summary>
    private Action SeekBeforeOverlap((SceneSound, SceneSound) overlap) =>
        () => SeekScene(Math.Max(overlap.Item2.Clip.At, overlap.Item1.Clip.At) - 0.5);

    private Action RewindAction() => () => OnRewindClicked(null, EventArgs.Empty);

    // 区画を開いたあと、ボタンの高さと字の欠けを数え、画を残す。
    private async Task<(int Low, int Clipped)> WalkPanelAsync(string root, string name)
    {
        await Task.Delay(1200);
        var visible = LayoutDescendants(RootGrid).OfType<Button>().Where(ChainVisible).ToList();
        // A height of 0 is left out because the button has not been measured yet.
        var low = visible.Where(b => b.Height > 0.0 && b.Height < 43.5).ToList();
        int clipped = LogClipped("区画 " + name);
        Log($"[UiWalk] 区画 {name}：見えるボタン {visible.Count}・高さ 44 未満 {low.Count}{(low.Count > 0 ? "（" + string.Join("／", low.Take(4).Select(b => $"{b.Text}={b.Height:0}")) + "）" : "")}・字の欠け {clipped}");
        // A failed capture is only logged, so the walk still returns its counts.
        try
        {
            var shot = await RootGrid.CaptureAsync();
            if (shot != null)
            {
                await using var png = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
                await using var file = File.Create(Path.Combine(root, "panel_" + name + ".png"));
                await png.CopyToAsync(file);
            }
        }
        catch (Exception ex)
        {
            Log("[UiWalk] 画を撮れない " + name + ": " + ex.Message);
        }
        return (low.Count, clipped);
    }

    private async Task ClickAndWaitAsync(Button button)
    {
        // The task is reset first so that the await returns at once if the click handler does not
        // set a new task.
        _uiTask = Task.CompletedTask;
        ((IButtonController)button).SendClicked();
        await _uiTask;
    }

    private static JsonObject CloneSampleAppearance(IReadOnlyList<ActorStore.Actor> samples, string id)
    {
        // First throws if no sample has this id, and DeepClone keeps later edits away from the
        // sample.
        return (JsonObject)((JsonNode)samples.First(s => s.Id == id).Appearance).DeepClone();
    }

    private static void ApplyFirstMakeup(JsonObject look, string[] makeups)
    {
        // An empty makeups array throws here.
        look["makeup"] = makeups[0];
    }
}
