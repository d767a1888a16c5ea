/*
 * Works out export frame size, time, file size and free disk space, and turns them into display
 * strings. SizeOf and ShortSideOf cap the resolution by the plan tier. EstimateSeconds adds a
 * fixed 2 s to MsPerFrame times the frame count, and MsPerFrame prefers a timing saved by
 * RecordMsPerFrame over per-platform defaults. EstimateBytes feeds RequiredFreeBytes, which can be
 * set against FreeBytes. For example, 10 s at 8,000,000 bit/s with audio gives (6,800,000 +
 * 128,000) × 10 / 8 = 8,660,000 bytes, and RequiredFreeBytes adds half again plus 100 MiB for
 * 117,847,600.
 */
using NorroRia.Billing;
using NorroRia.Localization;

namespace NorroRia.Media;

/// <summary>動画書き出しの"計算"部分（出力サイズ・所要時間・容量の見積もり）。</summary>
public static class VideoExportPlan
{
    public const int Fps = 30;

    /// <summary>長さの上限（秒）。</summary>
    public static double MaxSeconds => FeatureTiers.ExportMaxSeconds;

    /// <summary>返り値: 縦横。短辺 = quality、長辺は比率から求める。</summary>
    public static (int W, int H) SizeOf(ExportAspect aspect, ExportQuality quality)
    {
        // Example: Landscape at a short side of 1080 gives (1080 × 16 / 9, 1080) = (1920, 1080),
        // Portrait gives (1080, 1920), and at 720 the long side is 1280. Integer division
        // truncates, so the long side is never rounded up.
        int s = ShortSideOf(quality);
        return aspect switch
        {
            ExportAspect.Square    => (s, s),
            ExportAspect.Landscape => (s * 16 / 9, s),
            _ => (s, s * 16 / 9),
        };
    }

    /// <summary>返り値: 短辺の画素数（プランの上限で頭打ち）。</summary>
    public static int ShortSideOf(ExportQuality quality) => Math.Min(quality == ExportQuality.Fast720 ? 720 : 1080, FeatureTiers.MaxShortSide);

    public static string AspectLabel(ExportAspect a) => a switch
    {
        ExportAspect.Square    => Str.Export_AspectSquare,
        ExportAspect.Landscape => Str.Export_AspectLandscape,
        _ => Str.Export_AspectPortrait,
    };

    public static string QualityLabel(ExportQuality q) => q == ExportQuality.Fast720 ? Str.Export_QualityFast : Str.Export_QualityStandard;

    /// <summary>
    /// A null string, or any string other than the two listed, falls back to Portrait.
    /// </summary>
    public static ExportAspect ParseAspect(string? s) => s switch { "1:1" => ExportAspect.Square, "16:9" => ExportAspect.Landscape, _ => ExportAspect.Portrait };

    public static string AspectTag(ExportAspect a) => a switch { ExportAspect.Square => "1x1", ExportAspect.Landscape => "16x9", _ => "9x16" };

    // ---- 合成 1 フレームあたりの実測時間 ----

    private const string MsPerFrameKey = "export.ms_per_frame";

    /// <summary>返り値: 合成 1 フレームあたりの時間（ms）。未計測なら機種別の既定値。</summary>
    public static double MsPerFrame
    {
        get
        {
            // A failed read and a stored 0 both fall through to the platform defaults below. A
            // stored 0 is also the value returned when nothing has been saved.
            double stored = 0;
            try { stored = Preferences.Default.Get(MsPerFrameKey, 0.0); } catch { }
            if (stored > 0) return stored;

            // 実測する前の既定値（機器クラス別）。
            var platform = DeviceInfo.Current.Platform;
            // The defaults are milliseconds per composited frame for each device class. Any
            // platform not listed gets the slowest value.
            if (platform == DevicePlatform.iOS) return 19.5;
            if (platform == DevicePlatform.MacCatalyst) return 6.7;
            if (platform == DevicePlatform.Android) return 40;
            return 80;
        }
    }

    /// <summary>実測値を保存する（次回以降の見積もりに使う）。</summary>
    public static void RecordMsPerFrame(double ms)
    {
        // !(ms > 0) also rejects NaN, zero and negatives, so only finite positive timings are
        // stored. Exceptions from the write are swallowed, so recording never throws.
        if (!(ms > 0) || double.IsInfinity(ms)) return;
        try { Preferences.Default.Set(MsPerFrameKey, ms); } catch { }
    }

    /// <summary>所要時間の見積もり（秒）。</summary>
    public static double EstimateSeconds(int frames) => 2 + MsPerFrame * frames / 1000.0;

    /// <summary>返り値: 出力ファイルの大きさの見積もり（バイト）。</summary>
    public static long EstimateBytes(double seconds, int videoBitrate, bool withAudio) => (long)(seconds * (videoBitrate * 0.85 + (withAudio ? 128_000 : 0)) / 8.0);

    /// <summary>返り値: 必要な空き容量（見積もりの 1.5 倍 + 100MB）。</summary>
    public static long RequiredFreeBytes(long estimatedBytes) => (long)(estimatedBytes * 1.5) + 100L * 1024 * 1024;

    /// <summary>空き容量。出力先フォルダのあるボリュームで調べる。</summary>
    public static long? FreeBytes(string directory)
    {
        // When the override variable parses, its megabytes are returned without touching the disk;
        // e.g. 50 gives 52,428,800 bytes.
        if (FakeFreeMb is { } f) return (long)(f * 1024 * 1024);
        try
        {
            // A path that is not an existing folder, such as a planned output file, is checked
            // through its parent folder.
            var dir = Directory.Exists(directory) ? directory : Path.GetDirectoryName(directory) ?? directory;
            // If DriveInfo throws, the catch retries with the path's root. A null result means the
            // free space could not be read.
            return new DriveInfo(dir).AvailableFreeSpace;
        }
        catch
        {
            // フォルダが無いときはボリュームのルートで調べる。
            try { return new DriveInfo(Path.GetPathRoot(directory) ?? "/").AvailableFreeSpace; }
            catch { return null; }
        }
    }

    /// <summary>空き容量の上書き（MB）。環境変数 ATOI_EXPORT_FAKE_FREE_MB から読む。</summary>
    public static double? FakeFreeMb =>
        double.TryParse(Environment.GetEnvironmentVariable("ATOI_EXPORT_FAKE_FREE_MB"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mb) ? mb : null;

    /// <summary>秒数を「約 n 秒」「約 n 分 m 秒」の形にする。</summary>
    public static string HumanSeconds(double s) => s < 60
        ? Str.Plan_AboutSeconds(Math.Max(1, Math.Round(s)))
        : ((int)Math.Round(s) is var t && t % 60 > 0
                ? Str.Plan_AboutMinutesSeconds(t / 60, t % 60)
                : Str.Plan_AboutMinutes(t / 60));

    /// <summary>バイト数を「1.4GB」「MB」「KB」の形にする。</summary>
    public static string HumanBytes(long b) => b >= 1024L * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.0}GB" : b >= 1024 * 1024 ? $"{b / 1024.0 / 1024:0}MB" : $"{b / 1024.0:0}KB";
}
