/*
 * Finds the song separation model (htdemucs.onnx): the app data folder's models/ is looked at
 * first, and then the app package's models/, whose
 * copy is written once into app data so the runtime can open it by path. The model is not bundled
 * with this build, so with none of these present ResolveAsync says so plainly.
 */
using Microsoft.Maui.Storage;

namespace NorroRia.Audio;

/// <summary>歌声を分けるモデルの置き場を決める。</summary>
public static class DemucsModel
{
    public const string FileName = "htdemucs.onnx";

    /// <summary>モデルのパスと、どこから来たか（app・package）。無ければ FileNotFoundException。</summary>
    public static async Task<(string Path, string From)> ResolveAsync()
    {
        var local = Path.Combine(FileSystem.AppDataDirectory, "models", FileName);
        if (File.Exists(local)) return (local, "app");

        Stream src;
        try { src = await FileSystem.OpenAppPackageFileAsync("models/" + FileName); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new FileNotFoundException($"歌声を分けるモデル {FileName} が無い（アプリに同梱せず、{local} にも無い）", local);
        }
        // The package copy goes through a temporary name so a half-written model is never found.
        await using (src)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            var tmp = local + ".part";
            await using (var dst = File.Create(tmp)) await src.CopyToAsync(dst);
            File.Move(tmp, local, overwrite: true);
        }
        return (local, "package");
    }
}
