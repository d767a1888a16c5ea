/*
 * Video and slides: a free-tier export planned and run through the encoder the program registers
 * (AppleVideoEncoder on the host stand-in) with frames from the engine stand-in, the file's codec,
 * keyframes, audio edit list and length read back; frames fitted, scaled and turned; PDF pages
 * drawn as slides and cached; captions laid out as text pixels in pages of two lines.
 */
using System.Text;
using Microsoft.Maui;
using NorroRia.Media;
using NorroRia.Motion;
using RbfxMauiHost.Native;
using Xunit;

namespace NorroRia.Tests;

// Alone, after the parallel classes: the engine stand-in has one capture, which other engine tests begin and end.
[Collection(nameof(MediaTests))]
public class VideoTests
{
    static readonly Lazy<bool> Started = new(() =>
    {
        // The app's folders under the name the host gives them when it starts a delegate of this assembly.
        Foundation.AppleFolders.AppName = typeof(VideoTests).Assembly.GetName().Name!;
        AppleEssentials.Install(new MainLoop());
        AppleNative.Install();
        new Registrar().Register();
        return true;
    });

    /// <summary>The host's folders and defaults and the program's media registrations, once per test run.</summary>
    internal static void Start() => Assert.True(Started.Value);

    public VideoTests() => Start();

    /// <summary>The program's own start, which registers the media parts of the host.</summary>
    sealed class Registrar : AppDelegate
    {
        public void Register() => CreateMauiApp();
    }

    /// <summary>Frames as the engine draws them; the stand-in keeps the capture's clear colour.</summary>
    sealed class EngineFrames : IExportFrameSource
    {
        public readonly List<double> Times = new();
        public void Apply(double t) => Times.Add(t);
        public RbfxApiResult Tick(double dt) => RbfxApiResult.Ok;
        public double MouthWeight => 0;
        public bool Suspended => false;
        public int SuspendCount => 0;
    }

    [Fact]
    public async Task A_free_export_is_planned_encoded_to_mp4_and_read_back()
    {
        var init = new RbfxInitParams
        {
            StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = (uint)RbfxAbiVersion.V1_1, Width = 320, Height = 240, ClearA = 1f,
        };
        Assert.Equal(RbfxApiResult.Ok, RbfxBridge.Init(ref init));

        // The free tier caps the short side at 720 and the length at ten seconds.
        var (w, h) = VideoExportPlan.SizeOf(ExportAspect.Square, ExportQuality.Standard1080);
        Assert.Equal((720, 720), (w, h));
        var dir = Directory.CreateTempSubdirectory("export").FullName;
        var o = new VideoExportOptions
        {
            Width = w, Height = h, Fps = VideoExportPlan.Fps, ToSeconds = Math.Min(1, VideoExportPlan.MaxSeconds),
            OutputPath = Path.Combine(dir, "out.mp4"), VideoBitrate = VideoExportOptions.BitrateFor(720),
        };
        var pcm = new short[48000];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(6000 * Math.Sin(2 * Math.PI * 440 * i / 48000.0));
        var frames = new EngineFrames();
        var log = new List<string>();
        using var encoder = VideoEncoders.Create()!;
        Assert.IsType<AppleVideoEncoder>(encoder);
        var r = await VideoExporter.ExportAsync(o, frames, encoder, pcm, null, CancellationToken.None, s => { lock (log) log.Add(s); });
        Assert.True(r.Ok, r.Message + "\n" + string.Join("\n", log));
        Assert.Equal(30, frames.Times.Count);
        Assert.Contains(log, l => l.Contains("透かし"));

        Assert.Equal("avc1", Mp4EditList.VideoCodec(o.OutputPath));
        Assert.Equal(0, Mp4EditList.VideoKeyframeTimes(o.OutputPath)![0], 3);
        Assert.Equal(0, Mp4EditList.VideoRotation(o.OutputPath));
        // AAC starts with its encoder's priming samples, which the audio edit list skips.
        var lead = Mp4EditList.ReadAudio(o.OutputPath)!.Value;
        Assert.InRange(lead.SkipSeconds, 0.01, 0.05);
        Assert.Equal(0, lead.DelaySeconds, 3);
        Assert.InRange(await VideoProbes.DurationAsync(o.OutputPath), 0.95, 1.1);
        using (var reader = VideoClipReaders.Open(o.OutputPath, 0))
            Assert.Equal((720, 720), (reader.Info.Width, reader.Info.Height));

        // A file without a movie box has no edit list or codec.
        File.WriteAllBytes(Path.Combine(dir, "no.mp4"), Encoding.ASCII.GetBytes("\0\0\0\x10ftypisom\0\0\0\0"));
        Assert.Null(Mp4EditList.ReadAudio(Path.Combine(dir, "no.mp4")));
        Assert.Null(Mp4EditList.VideoCodec(Path.Combine(dir, "no.mp4")));
        Directory.Delete(dir, true);
    }

    static byte[] Px(byte[] frame, int x, int y) => frame[((y * 8 + x) * 4)..((y * 8 + x) * 4 + 4)];

    [Fact]
    public void Frames_are_fitted_into_the_output_and_turned_by_their_rotation()
    {
        // A wide 4×2 red picture in an 8×8 frame: letterboxed in the middle rows.
        var rect = VideoFrameFit.Rect(4, 2, 8, 8);
        Assert.Equal((0, 2, 8, 4), rect);
        var src = new byte[4 * 2 * 4];
        VideoFrameFit.Fill(src, 255, 0, 0);
        var fitted = new byte[rect.W * rect.H * 4];
        new VideoFrameFit.Scaler(4, 2, rect.W, rect.H).Resize(src, fitted);
        var frame = new byte[8 * 8 * 4];
        VideoFrameFit.Fill(frame, 0, 0, 0);
        VideoFrameFit.Blit(fitted, rect, frame, 8);
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Px(frame, 3, 1));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Px(frame, 0, 2));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Px(frame, 7, 5));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Px(frame, 7, 6));

        // A quarter turn clockwise: the top-left pixel goes to the top-right.
        byte[] two = [1, 1, 1, 1, 2, 2, 2, 2], turned = new byte[8];
        VideoFrameFit.Rotate(two, 2, 1, 90, turned);
        Assert.Equal(two, turned);
        VideoFrameFit.Rotate(two, 2, 1, 180, turned);
        Assert.Equal(new byte[] { 2, 2, 2, 2, 1, 1, 1, 1 }, turned);
        Assert.Equal(90, VideoFrameFit.RotationFromTransform(0, 1));
        Assert.Equal(270, VideoFrameFit.RotationFromTransform(0, -1));
    }

    /// <summary>A PDF of two 200×100 pages, the second with a black box in its middle.</summary>
    static byte[] TwoPagePdf()
    {
        const string box = "0 0 0 rg 50 25 100 50 re f";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>",
            $"<< /Length {box.Length} >>\nstream\n{box}\nendstream",
        ];
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) sb.Append($"{off:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    static byte[] TgaPixel(string tga, int x, int y)
    {
        var b = File.ReadAllBytes(tga);
        int w = b[12] | (b[13] << 8), at = 18 + (y * w + x) * 4;
        return [b[at + 2], b[at + 1], b[at]];
    }

    [Fact]
    public void Pdf_pages_are_drawn_as_slides_and_kept_in_the_cache()
    {
        var dir = Directory.CreateTempSubdirectory("slides").FullName;
        File.WriteAllBytes(Path.Combine(dir, "deck.pdf"), TwoPagePdf());
        var pdf = PdfRenderers.Create()!;
        Assert.Equal(2, pdf.PageCount(Path.Combine(dir, "deck.pdf")));
        ScenePlayer.SlideCue Cue(int page) => new(0, "s1", new ScenePlayer.At(0, "", false, 0), 0, "deck.pdf", page, "full");
        var grey = new StageSet.Rgb(0.5f, 0.5f, 0.5f);

        // A square screen: the 2:1 page sits in the middle of a 1920×1920 canvas on the set's colour.
        var second = SlideRenderer.Render(dir, Cue(2), 1f, grey, pdf, force: true);
        Assert.Equal((1920, 1920, 200, 100, false), (second.W, second.H, second.SourceW, second.SourceH, second.Cached));
        Assert.Equal(new byte[] { 0, 0, 0 }, TgaPixel(second.TgaPath, 960, 960));
        Assert.Equal(new byte[] { 255, 255, 255 }, TgaPixel(second.TgaPath, 100, 960));
        Assert.Equal(new byte[] { 128, 128, 128 }, TgaPixel(second.TgaPath, 960, 100));
        Assert.Equal(new byte[] { 255, 255, 255 }, TgaPixel(SlideRenderer.Render(dir, Cue(1), 1f, grey, pdf, force: true).TgaPath, 960, 960));
        Assert.True(SlideRenderer.Render(dir, Cue(2), 1f, grey, pdf).Cached);

        Assert.Throws<IOException>(() => SlideRenderer.Render(dir, Cue(3), 1f, grey, pdf, force: true));
        Assert.Throws<NotSupportedException>(() => SlideRenderer.Render(dir, Cue(1), 1f, grey, null, force: true));
        File.WriteAllText(Path.Combine(dir, "not.pdf"), "hello");
        Assert.Throws<IOException>(() => pdf.PageCount(Path.Combine(dir, "not.pdf")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Captions_are_drawn_as_text_pixels_in_pages_of_two_lines()
    {
        var family = await CaptionFont.GetAsync();
        var cue = new ScenePlayer.CaptionCue("caption", "Hello there", 1, 3, "en", "c1");
        var one = Assert.Single(CaptionLayout.Render(cue, "band", family, 1280, 720));
        Assert.Equal((1.0, 3.0), (one.Start, one.End));
        Assert.Equal(one.W * one.H * 4, one.Rgba.Length);
        // Text pixels: some fully covered, and the band around them.
        Assert.Contains(Enumerable.Range(0, one.W * one.H), p => one.Rgba[p * 4 + 3] == 255);
        Assert.True(one.Y + one.H <= CaptionLayout.CaptionBottom(1280, 720));

        // A long line wraps; past two lines it goes on to a second page, the time split by length.
        var words = string.Join(" ", Enumerable.Repeat("caption words", 30));
        var pages = CaptionLayout.Render(cue with { Text = words, Start = 0, End = 10 }, "band", family, 1280, 720);
        Assert.True(pages.Count >= 2);
        Assert.All(pages, p => Assert.InRange(p.Lines.Count, 1, CaptionLayout.MaxLines));
        Assert.Equal(10, pages[^1].End);
        Assert.Equal(pages[0].End, pages[1].Start);
        Assert.Empty(CaptionLayout.Render(cue with { Text = "  " }, "band", family, 1280, 720));
        Assert.Equal("字幕", CaptionLayout.DisplayText(cue with { Text = "字幕。", Lang = "ja" }));
    }
}
