/*
 * Holds the settings an export run reads, the contract its frame source must meet, and the timing
 * summary it reports. VideoExportOptions carries size, rate, time range, bitrate and optional
 * diagnostic hooks, most of which stay null unless set. IExportFrameSource exposes Apply at a time
 * and Tick by a step. StageStat condenses a list of per-frame milliseconds into count, mean, 95th
 * percentile and maximum, and VideoExportStats groups one of these per stage.
 */
using NorroRia.Media;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using MauiImage = Microsoft.Maui.Graphics.IImage;
using RbfxMauiHost.Native;

namespace NorroRia.Motion;

/// <summary>動画書き出しの条件。</summary>
public sealed class VideoExportOptions {
    public double FromSeconds { get; set; }
    public double ToSeconds { get; set; }
    /// <summary>
    /// The default 1080 by 1920 frame is portrait; its short side of 1080 makes BitrateFor return
    /// 8_000_000, matching the VideoBitrate default.
    /// </summary>
    public int Width { get; set; } = 1080;
    public int Height { get; set; } = 1920;
    /// <summary>フレームレート。</summary>
    public int Fps { get; set; } = 30;
    /// <summary>透かし焼き込み。</summary>
    public bool Watermark { get; set; } = true;
    /// <summary>音声を焼き込む。</summary>
    public bool WithAudio { get; set; } = true;
    /// <summary>リップシンクの先行秒。</summary>
    public double LipsyncLeadSeconds { get; set; } = 1.0 / 30;

    /// <summary>ビットレート（bps）。</summary>
    public int VideoBitrate { get; set; } = 8_000_000;

    /// <summary>短い方の辺が 1080 未満なら 4Mbps、以上なら 8Mbps。</summary>
    public static int BitrateFor(int shortSide) => shortSide < 1080 ? 4_000_000 : 8_000_000;

    public string OutputPath { get; set; } = "";

    /// <summary>グリーンバック書き出し。</summary>
    public bool GreenBack { get; set; }

    public CaptionOverlay Captions { get; set; }

    /// <summary>二重ティック検査の間隔（フレーム）。</summary>
    public int DoubleTickCheckEvery { get; set; }

    public string ThumbnailPath { get; set; }

    /// <summary>書き出し中に <see cref="DumpDir"/> へ保存するフレーム（診断用）。</summary>
    public HashSet<int> DumpFrames { get; set; }

    public string DumpDir { get; set; }

    public HashSet<int> HoldFrames { get; set; }

    public Func<int, double, Task> OnHoldAsync { get; set; }

    public IReadOnlyList<ExportVideoSegment> VideoSegments { get; set; }
}

/// <summary>書き出し用のフレーム供給元。</summary>
internal interface IExportFrameSource {
    void Apply(double t);
    RbfxApiResult Tick(double dt);
    double MouthWeight { get; }
    bool Suspended { get; }
    int SuspendCount { get; }
    /// <summary>
    /// These have empty default bodies, so an implementer may leave them out and such calls then do
    /// nothing.
    /// </summary>
    void SetBackdropVisible(bool visible) { }
    /// <summary>書き出し中の描画領域のアスペクト（幅÷高）。</summary>
    void SetFrameAspect(float? aspect) { }
}

/// <summary>VideoExporter が積むフレーム別の時間行（ミリ秒）。</summary>
public sealed record StageStat(string Name, int Count, double AvgMs, double P95Ms, double MaxMs) {

    public static StageStat From(string name, List<double> ms) {
        // An empty list returns all zeros, because Average and the ^1 index would both throw on
        // it.
        if (ms.Count == 0) return new StageStat(name, 0, 0, 0, 0);
        var sorted = ms.OrderBy(x => x).ToList();
        // The percentile index is count times 0.95, truncated and clamped to the last element: 100
        // samples pick index 95, while 10 samples give 9.5, truncated to 9, which is the maximum.
        return new StageStat(name, ms.Count, ms.Average(),
            sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.95))],
            sorted[^1]);
    }

    /// <summary>
    /// Count is left out of the text, and each time shows two decimals.
    /// </summary>
    public override string ToString() =>
        $"{Name} 平均 {AvgMs:0.00}ms・95%点 {P95Ms:0.00}ms・最大 {MaxMs:0.00}ms";
}

/// <summary>動画書き出しの内訳（性能診断用）。</summary>
public sealed record VideoExportStats(
    int Frames, double TotalSeconds,
    double SetupSeconds, double FinishSeconds,
    StageStat Apply, StageStat Render, StageStat Read, StageStat Watermark,
    StageStat Encode, double PeakMb, long OutputBytes,
    IReadOnlyList<(int Index, double TSec, ulong State, double Weight)> FrameLog,
    int DoubleTickChecked, int DoubleTickChanged,
    StageStat Captions = null,
    IReadOnlyList<(int Index, double TSec, int Shown)> CaptionLog = null,
    StageStat Video = null,
    IReadOnlyList<int> VideoFrameLog = null,
    IReadOnlyList<string> VideoNotes = null)
{
    /// <summary>二度回しの確かめをしない書き出し（静止画）の内訳。確かめた数・変わった数は 0。</summary>
    public VideoExportStats(int Frames, double TotalSeconds, double SetupSeconds, double FinishSeconds,
        StageStat Apply, StageStat Render, StageStat Read, StageStat Watermark, StageStat Encode, double PeakMb, long OutputBytes,
        IReadOnlyList<(int Index, double TSec, ulong State, double Weight)> FrameLog)
        : this(Frames, TotalSeconds, SetupSeconds, FinishSeconds, Apply, Render, Read, Watermark, Encode, PeakMb, OutputBytes, FrameLog, 0, 0) { }
}
