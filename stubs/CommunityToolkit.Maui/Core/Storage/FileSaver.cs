/*
 * Stands in for CommunityToolkit.Maui.Storage's file saver. There is no save dialog here: the
 * stream is written to the folder the caller names, or else to the user's documents folder, under
 * the suggested name (a name already taken gets " (2)", " (3)"… before its extension). The default
 * saver sits in a writable static field, so it can be swapped the way Diagnostics/MonkeyWorkspace
 * swaps the other pickers.
 */
namespace CommunityToolkit.Maui.Storage;

/// <summary>Outcome of a save: the path written, or the exception that stopped it.</summary>
public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

/// <summary>Saves a stream as a file.</summary>
public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, IProgress<double> progress, CancellationToken cancellationToken = default);
    Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default);
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, IProgress<double> progress, CancellationToken cancellationToken = default);
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
}

/// <summary>The default file saver.</summary>
public static class FileSaver
{
    static IFileSaver? defaultImplementation;

    public static IFileSaver Default => defaultImplementation ??= new FileSaverImplementation();
}

/// <summary>Writes the stream into a folder on disk.</summary>
public sealed class FileSaverImplementation : IFileSaver
{
    public Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default)
        => SaveAsync(initialPath, fileName, stream, new Progress<double>(), cancellationToken);

    public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, IProgress<double> progress, CancellationToken cancellationToken = default)
        => SaveAsync(DocumentsFolder(), fileName, stream, progress, cancellationToken);

    public Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        => SaveAsync(DocumentsFolder(), fileName, stream, new Progress<double>(), cancellationToken);

    public async Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, IProgress<double> progress, CancellationToken cancellationToken = default)
    {
        string? path = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            string folder = string.IsNullOrEmpty(initialPath) ? DocumentsFolder() : initialPath;
            Directory.CreateDirectory(folder);
            path = FreeName(folder, Path.GetFileName(fileName));
            long total = stream.CanSeek ? stream.Length - stream.Position : -1;
            long done = 0;
            var buffer = new byte[81920];
            await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                int n;
                while ((n = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), cancellationToken);
                    done += n;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            progress?.Report(1.0);
            Console.WriteLine($"[FileSaver] saved {done} bytes to {path}");
            return new FileSaverResult(path, null);
        }
        catch (Exception ex)
        {
            // A half-written file is not left behind.
            if (path is not null) try { File.Delete(path); } catch { }
            return new FileSaverResult(null, ex);
        }
    }

    /// <summary>The user's documents folder, or the home folder where there is none.</summary>
    internal static string DocumentsFolder()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrEmpty(docs) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : docs;
    }

    /// <summary>The name itself, or the first "name (n).ext" not yet in the folder.</summary>
    static string FreeName(string folder, string fileName)
    {
        string path = Path.Combine(folder, fileName);
        string stem = Path.GetFileNameWithoutExtension(fileName), ext = Path.GetExtension(fileName);
        for (int i = 2; File.Exists(path); i++)
            path = Path.Combine(folder, $"{stem} ({i}){ext}");
        return path;
    }
}
