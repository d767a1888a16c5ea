/*
 * The sound of the slide videos for an export: each video segment that keeps its sound is read as
 * 48 kHz mono, cut to the segment's length and placed at the segment's start with its volume. A
 * video whose sound cannot be read is logged and left out.
 */
using NorroRia.Media;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private async Task<List<AudioMixdown.Source>> ExportVideoAudioSourcesAsync(IReadOnlyList<ExportVideoSegment>? segments)
    {
        var sources = new List<AudioMixdown.Source>();
        foreach (var seg in segments ?? [])
        {
            if (!seg.Audio || seg.Duration <= 0) continue;
            try
            {
                var pcm = await Task.Run(() => VideoClipReaders.ReadAudio(seg.Path, 48000));
                int keep = (int)Math.Min(pcm.Length, Math.Round(seg.Duration * 48000));
                sources.Add(new AudioMixdown.Source(seg.Path, seg.Start, pcm[..keep], (float)seg.Volume));
                Log($"[Export] 動画の音 {seg.Label}：{seg.Start:0.00} 秒から {keep / 48000.0:0.00} 秒・音量 {seg.Volume:0.##}");
            }
            catch (Exception ex) { Log($"[Export] 動画の音を読めない {seg.Label}：{ex.Message}"); }
        }
        return sources;
    }
}
