/*
 * Reads a media file's duration in seconds on a worker thread.
 */
using AVFoundation;
using Foundation;

namespace NorroRia.Media;

public static class AppleVideoProbe
{
    public static Task<double> DurationAsync(string path)
        => Task.Run(() =>
        {
            using var asset = AVAsset.FromUrl(NSUrl.FromFilename(path));
            var seconds = asset.Duration.Seconds;
            // NaN or a non-positive value means the duration is unknown.
            if (double.IsNaN(seconds) || seconds <= 0)
                throw new InvalidOperationException("動画の長さを読めない");
            return seconds;
        });
}
