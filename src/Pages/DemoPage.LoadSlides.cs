/*
 * Checks a scene's slide cues against the stage's screen keys, the scene length and each file's
 * page count, then renders the surviving cues one at a time on a background thread and hands them
 * to a reused SlidePlate. Notes from the checks, from failed renders, from the plate, from the
 * presentation deck and from video/speech overlap go into one list that is logged and returned.
 * Video slides are prepared and the display is refreshed from _clock only after the plate holds
 * its pages.
 */
using Microsoft.Maui.Media;
using SysDrawing = System.Drawing;
using SAudio = Plugin.Maui.Audio;
using System.Diagnostics;
using ImageSharp = SixLabors.ImageSharp.Image;
using ImageSharpRgba32 = SixLabors.ImageSharp.PixelFormats.Rgba32;
using NorroRia.Rbfx;
using NorroRia.Media;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>シーンのスライドを検査して絵にし、板に置く。外した理由などの注意書きを返す</summary>
    public async Task<List<string>> LoadSlidesAsync(ScenePlayer.Scene scene, string sceneId, double lengthSeconds, bool force = false)
    {
        var notes = new List<string>();
        var stage = _scene.StageSet;
        // Prop keys are compared ordinally, and without a stage the set is empty; the video keys
        // passed to validation are taken from it.
        var known = (stage?.Props.Select(p => p.Key)
                        ?? Enumerable.Empty<string>()).ToHashSet(StringComparer.Ordinal);

        // Clearing runs before the empty check, so a scene without slides still removes the
        // previous slides.
        ClearSlides();

        var slides = scene.Slides;
        if (slides is not { Count: > 0 }) return notes;

        var sceneDir  = Path.GetDirectoryName(SceneFilePath(sceneId))!;
        var pdf       = PdfRenderers.Create();
        var screens   = stage?.Screens.Select(s => s.Key).ToList() ?? new List<string>();

        var (valid, notes2) = ScenePlayer.ValidateSlides(
            slides, sceneDir, lengthSeconds, file => SlidePageCount(file, sceneDir, pdf, force), screens,
            otherProps: known,
            videoUnsupported: VideoUnsupportedReason);
        notes.AddRange(notes2);

        var sw       = Stopwatch.StartNew();
        var rendered = new List<(ScenePlayer.SlideCue, SlideRenderer.Rendered)>();
        foreach (var cue in valid)
        {
            // First throws outside the try when no screen matches, so this relies on validation
            // returning only cues whose Screen is in screens.
            var screen = stage!.Screens.First(s => s.Key == cue.Screen);
            try
            {
                // Each cue is awaited in turn, so pages render one after another, and a failure
                // drops only that cue with a note.
                var r = await Task.Run(() => SlideRenderer.Render(sceneDir, cue, screen.Aspect, screen.Spec.Back, pdf, force));
                rendered.Add((cue, r));
                Log($"[Slides] {cue.Index} 枚目 {cue.Label}：{cue.Start?.ToString("0.000", SlidesInv)} 秒（目印 {cue.Marker}）" +
                    $"・画面 {cue.Screen}・{(r.Cached ? "置き場の絵" : $"描いた {r.Via}・元 {r.SourceW}×{r.SourceH}")}" +
                    $"・{r.W}×{r.H}・{r.Ms.ToString("0", SlidesInv)} ms");
            }
            catch (Exception ex) { notes.Add($"スライドの {cue.Index} 番目（{cue.Label}）を外す：絵にできない（{ex.Message}）"); }
        }

        // The plate is created on the first call and reused afterwards.
        _slidePlate ??= new SlidePlate(Log);
        notes.AddRange(_slidePlate.SetPages(rendered));
        _slidePlate.Presentation = scene.Presentation;

        if (scene.Presentation is { } deck) notes.AddRange(deck.Notes);

        foreach (var cue in _slidePlate.Cues)
        {
            var tr = ScenePlayer.TransitionOf(cue, scene.Presentation);
            // Transitions of type "cut" are not logged.
            if (tr is not null && tr.Type != "cut")
                Log($"[Slides] {cue.Index} 枚目のめくり方：{tr}");
        }

        var max   = _scene.ResourceCacheMb();
        Log($"[Slides] めくり {slides.Count} 項目のうち {_slidePlate.Count} 枚を用意した（材質 {_slidePlate.LoadedCount} 枚" +
            $"{(_slidePlate.Windowed ? "・窓の作り" : "")}、描くのに {sw.Elapsed.TotalMilliseconds.ToString("0", SlidesInv)} ms、" +
            $"PDF の描き手 {pdf?.Name ?? "無し"}）・資源の置き場 {max.ToString("0.0", SlidesInv)}MB・{NorroRia.Utilities.ProcessMemory.Describe()}");

        notes.AddRange(VideoSpeechOverlapNotes(scene, _slidePlate.Cues));
        foreach (var line in notes) Log($"[Slides] 注: {line}");

        PrepareVideoSlides(sceneId);
        UpdateSlides(_clock);
        return notes;
    }

    // スライドの PDF の頁数（一度数えたら覚える。force なら数え直す）。描けない・開けないときは理由
    private readonly Dictionary<string, int> _slidePageCounts = new(StringComparer.Ordinal);

    private (int? Pages, string? Error) SlidePageCount(string file, string sceneDir, IPdfPageRenderer? pdf, bool force)
    {
        if (pdf == null) return (null, PdfRenderers.NotYet);
        var path = Path.Combine(sceneDir, file);
        if (!force && _slidePageCounts.TryGetValue(path, out var known)) return (known, null);
        try
        {
            var n = pdf.PageCount(path);
            _slidePageCounts[path] = n;
            return (n, null);
        }
        catch (IOException e) { return (null, e.Message); }
    }
}
