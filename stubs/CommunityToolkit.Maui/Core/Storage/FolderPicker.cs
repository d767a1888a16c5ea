/*
 * Stands in for CommunityToolkit.Maui.Storage's folder picker. There is no folder dialog here: the
 * folder the caller suggests is picked when it exists, otherwise the user's documents folder. The
 * default picker sits in a writable static field, so it can be swapped like the file saver.
 */
namespace CommunityToolkit.Maui.Storage;

/// <summary>A picked folder.</summary>
public record Folder(string Path, string Name);

/// <summary>Outcome of a pick: the folder, or the exception that stopped it.</summary>
public record FolderPickerResult(Folder? Folder, Exception? Exception);

/// <summary>Picks a folder.</summary>
public interface IFolderPicker
{
    Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default);
    Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
}

/// <summary>The default folder picker.</summary>
public static class FolderPicker
{
    static IFolderPicker? defaultImplementation;

    public static IFolderPicker Default => defaultImplementation ??= new FolderPickerImplementation();
}

/// <summary>Picks the suggested folder, or the documents folder.</summary>
public sealed class FolderPickerImplementation : IFolderPicker
{
    public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
        => PickAsync(FileSaverImplementation.DocumentsFolder(), cancellationToken);

    public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
            return Task.FromResult(new FolderPickerResult(null, new OperationCanceledException(cancellationToken)));
        string path = !string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath)
            ? initialPath : FileSaverImplementation.DocumentsFolder();
        try
        {
            Directory.CreateDirectory(path);
            path = Path.GetFullPath(path);
            return Task.FromResult(new FolderPickerResult(new Folder(path, new DirectoryInfo(path).Name), null));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new FolderPickerResult(null, ex));
        }
    }
}
