/*
 * The device library where no photo library is reachable: exported videos are copied into the
 * user's Movies folder and images into the Pictures folder, each under a PocketActor subfolder.
 * The exported file stays where it was; a name already taken gets a numbered suffix.
 */
namespace NorroRia.Media;

/// <summary>書き出した物を利用者の動画・画像のフォルダへ写す。</summary>
public sealed class FolderMediaLibrary : IMediaLibrary
{
    public const string SubFolder = "PocketActor";

    private readonly string _videos;
    private readonly string _pictures;

    public FolderMediaLibrary(string? videosRoot = null, string? picturesRoot = null)
    {
        // DoNotVerify：まだ無い Movies／Pictures も利用者のフォルダの中の道を返す（空の道で作業場所へ落ちない）。
        _videos = Path.Combine(videosRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), SubFolder);
        _pictures = Path.Combine(picturesRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), SubFolder);
    }

    public string Name => "フォルダ（" + Path.GetDirectoryName(_videos) + "）";

    public Task<MediaSaveResult> SaveVideoAsync(string path, CancellationToken ct) => CopyAsync(path, _videos, ct);

    public Task<MediaSaveResult> SaveImageAsync(string path, CancellationToken ct) => CopyAsync(path, _pictures, ct);

    private static async Task<MediaSaveResult> CopyAsync(string path, string dir, CancellationToken ct)
    {
        if (!File.Exists(path)) return MediaSaveResult.Fail("書き出したファイルが無い：" + path);
        try
        {
            Directory.CreateDirectory(dir);
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var dest = Path.Combine(dir, stem + ext);
            for (var n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, $"{stem}_{n}{ext}");
            await using (var src = File.OpenRead(path))
            await using (var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write))
                await src.CopyToAsync(dst, ct);
            return MediaSaveResult.Success(dest);
        }
        catch (OperationCanceledException) { return MediaSaveResult.Fail("やめた"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return MediaSaveResult.Fail(ex.Message);
        }
    }
}
