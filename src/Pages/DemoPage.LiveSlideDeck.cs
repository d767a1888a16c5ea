/*
 * Turns a list of chosen files into the live slide deck. PDF files give one slide per page, images
 * one slide each, and a video becomes a slide showing its first frame with the video attached.
 * A text file among them is read as presenter notes split per slide. The deck is then written by
 * WriteLiveSlidesScene, which stages and swaps the live folder. A presentation scene's own slides
 * (with their videos) can be taken over as the deck the same way.
 */
using NorroRia.Media;

namespace NorroRia.Pages;

public partial class DemoPage
{
    static readonly string[] LiveSlideImageExts = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"];
    static readonly string[] LiveSlideVideoExts = [".mp4", ".mov", ".m4v"];
    static readonly string[] LiveSlideNoteExts = [".txt", ".md"];

    /// <summary>選んだファイルからライブの板を作る。作れたかと、添え書き（読めなかった物の説明）を返す。</summary>
    private (bool, string) LiveSlidesFromFiles(IReadOnlyList<string> files)
    {
        var items = new List<(string file, int? page, string text, LiveSlideVideoSel? video)>();
        var notes = new List<string>();
        Dictionary<int, string>? pageNotes = null;
        IPdfPageRenderer? pdf = null;
        foreach (var f in files)
        {
            if (!File.Exists(f)) { notes.Add($"{Path.GetFileName(f)} が無い"); continue; }
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".pdf")
            {
                pdf ??= PdfRenderers.Create();
                if (pdf is null) { notes.Add($"{Path.GetFileName(f)}：{PdfRenderers.NotYet}"); continue; }
                int pages;
                try { pages = pdf.PageCount(f); }
                catch (Exception ex) { notes.Add($"{Path.GetFileName(f)} を読めない（{ex.Message}）"); continue; }
                for (int p = 1; p <= pages; p++) items.Add((f, p, "", null));
            }
            else if (LiveSlideImageExts.Contains(ext))
                items.Add((f, null, "", null));
            else if (LiveSlideVideoExts.Contains(ext))
            {
                var (png, info, why) = LiveSlidesVideoFirstFrame(f);
                if (png is null || info is null) { notes.Add($"{Path.GetFileName(f)}：{why}"); continue; }
                items.Add((png, null, "", new LiveSlideVideoSel(f, info.DurationSeconds, info.HasAudio, 1.0)));
            }
            else if (LiveSlideNoteExts.Contains(ext))
                pageNotes = SplitPageNotes(File.ReadAllText(f));
            else
                notes.Add($"{Path.GetFileName(f)}：板にできない種類");
        }
        // Notes are matched to slides by position from 1, after all files are in order.
        if (pageNotes != null)
            for (int i = 0; i < items.Count; i++)
                if (pageNotes.TryGetValue(i + 1, out var text))
                    items[i] = items[i] with { text = text };
        var names = files.Where(f => !LiveSlideNoteExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(Path.GetFileName).ToList();
        string label = names.Count == 1 ? names[0]! : $"{names.FirstOrDefault()} ほか {names.Count - 1} 本";
        return WriteLiveSlidesScene(items, label, "files", notes);
    }

    /// <summary>
    /// 発表の場面（場面の id か、場面のフォルダ）のスライドをそのままライブの板にする。動画を差した板は動画ごと。
    /// </summary>
    private (bool, string) LiveSlidesFromPack(string pack)
    {
        string file = Directory.Exists(pack) ? Path.Combine(pack, "scene.json") : SceneFilePath(pack);
        string dir = Path.GetDirectoryName(file)!;
        if (!File.Exists(file)) return (false, $"場面 {pack} が無い");
        NorroRia.Motion.ScenePlayer.Scene scene;
        try { scene = NorroRia.Motion.ScenePlayer.Parse(File.ReadAllText(file)); }
        catch (Exception ex) { return (false, $"場面 {pack} を読めない（{ex.Message}）"); }
        var notes = new List<string>();
        var items = new List<(string file, int? page, string text, LiveSlideVideoSel? video)>();
        foreach (var cue in scene.Slides ?? [])
        {
            var src = Path.Combine(dir, cue.File);
            if (!File.Exists(src)) { notes.Add($"{cue.File} が無い"); continue; }
            var v = cue.Video is { Error: null or "" } sv && File.Exists(Path.Combine(dir, sv.File))
                ? new LiveSlideVideoSel(Path.Combine(dir, sv.File), sv.Duration, sv.Audio, sv.Volume)
                : null;
            items.Add((src, cue.Page, "", v));
        }
        return WriteLiveSlidesScene(items, Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)), "pack", notes);
    }
}
