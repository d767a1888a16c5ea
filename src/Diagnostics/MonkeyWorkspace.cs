/*
 * Isolates a random-tapping run from the owner's data. EnterIfRequested acts only when
 * ATOI_AUTORUN asks for it. It records the real folders, recreates an empty _monkey folder under
 * the real app data and saves the macOS window frame. It then uses reflection in Swap to replace
 * the static defaults behind FileSystem, Preferences and the file, photo, share, save and folder
 * dialogs. The redirecting classes point storage into the workspace, and the blocking classes
 * return empty or cancelled results and report each attempt through Blocked. Leave writes the
 * window frame back and deletes the workspace, and it does nothing unless entry succeeded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace NorroRia.Diagnostics;

/// <summary>
/// monkey の操作を依頼主のデータから引き離す。
/// このアプリの Service は静的な <see cref="Microsoft.Maui.Storage.FileSystem.AppDataDirectory"/>
/// を共有データに使っているので、起動時に空の作業場所を用意し、OS の既定 FileSystem をそこへ向けた物へ差し替える。<br/>
/// MAUI の Preferences も名前の箱を monkey 専用へ寄せて、依頼主の既定の箱を読み書きしない
/// （macOS のウインドウの大きさは MAUI が既定の箱へ直に置くので、元の値を控えて <see cref="Leave"/> で書き戻す）。<br/>
/// OS の窓（ファイル・写真を選ぶ・共有・保存・フォルダ）は開かず、<see cref="Blocked"/> で数える。
/// </summary>
public static class MonkeyWorkspace
{
    /// <summary>macOS のウインドウの大きさの置き場（MAUI の既定）。</summary>
    private const string MacWindowFrameKey = "NSWindow Frame MainSceneWindow";

    /// <summary>
    /// Holds the frame string read before the run. It is null when the key was absent, and Leave
    /// writes it back only when it is non-empty.
    /// </summary>
    private static string? _macWindowFrame;

    /// <summary>作業場所が効いているか（monkey の時だけ true）。</summary>
    public static bool Active { get; private set; }

    /// <summary>開かなかった物を知らせる（<see cref="Blocked"/> が数えた直後に一度）。</summary>
    public static event Action<string>? BlockedEvent;

    /// <summary>
    /// OS の窓（ファイル・共有・保存・フォルダ）を開かないと決めた印を受けて数える。
    /// </summary>
    internal static void Blocked(string what)
    {
        // Locking serialises increments from callers on any thread, so two blocked dialogs opening
        // at once cannot lose a count.
        lock (BlockedCounts)
        {
            // GetValueOrDefault yields 0 for a new name, so the first call stores 1 and the third
            // call for the same name stores 3.
            BlockedCounts[what] = BlockedCounts.GetValueOrDefault(what) + 1;
        }
        // When AppLog has no monkey_last context, the line shows — instead of the last pressed
        // element.
        Console.WriteLine($"[Monkey] 開かなかった（OS の窓）：{what}・押した物 {AppLog.GetContext("monkey_last") ?? "—"}");
        // Exceptions from subscribers are swallowed, so the blocking implementation still returns
        // its empty or cancelled result to the app code that asked for the dialog.
        try { BlockedEvent?.Invoke(what); } catch {}
    }

    /// <summary>ATOI_AUTORUN が monkey／midwork の時だけ、作業場所へ移す。</summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(FileSystem))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(Preferences))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(FilePicker))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(MediaPicker))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(Share))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(CommunityToolkit.Maui.Storage.FileSaver))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(CommunityToolkit.Maui.Storage.FolderPicker))]
    public static void EnterIfRequested()
    {
        // A second call after a successful entry is a no-op. The variable must be exactly monkey
        // or midwork; if it is unset or any other value, the real folders and settings stay in
        // use. The DynamicDependency attributes above keep the non-public static fields of each
        // holder type from being trimmed, so Swap can find them by reflection.
        if (Active || Environment.GetEnvironmentVariable("ATOI_AUTORUN") is not ("monkey" or "midwork"))
        {
            return;
        }
        try
        {
            // The real paths are read before any swap, so Root is built under the real app data
            // folder rather than inside the workspace itself.
            _realAppData = FileSystem.AppDataDirectory;
            _realCache = FileSystem.CacheDirectory;
            Root = Path.Combine(_realAppData, "_monkey");
            // 前の作業場所は消す（ATOI_MONKEY_KEEP=1 の時は残す）
            if (Directory.Exists(Root) && Environment.GetEnvironmentVariable("ATOI_MONKEY_KEEP") != "1")
            {
                // This is a recursive delete of the previous run's workspace, so every run starts
                // empty. With ATOI_MONKEY_KEEP=1 the old contents survive, and the CreateDirectory
                // calls below leave existing folders as they are.
                Directory.Delete(Root, true);
            }
            var data = Path.Combine(Root, "AppData");
            var cache = Path.Combine(Root, "Cache");
            // CreateDirectory also creates Root as an intermediate folder when it is missing.
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(cache);

            // macOS のウインドウの大きさは MAUI の実装が既定の箱を直に読み書きするので、
            // 依頼主の値を控えておき、退出（<see cref="Leave"/>）で書き戻す
            _macWindowFrame = Foundation.NSUserDefaults.StandardUserDefaults.StringForKey(MacWindowFrameKey);
            // Each Swap returns text such as FileSystem 1, and these are joined only for the log.
            // A count of 0 means no field was replaced; Swap itself does not fail in that case.
            var done = new List<string>
            {
                Swap(typeof(FileSystem), typeof(IFileSystem), new MonkeyFileSystem(FileSystem.Current, data, cache)),
                Swap(typeof(Preferences), typeof(IPreferences), new MonkeyPreferences(Preferences.Default)),
                // OS の窓は開かない
                Swap(typeof(FilePicker), typeof(IFilePicker), new BlockedFilePicker()),
                Swap(typeof(MediaPicker), typeof(IMediaPicker), new BlockedMediaPicker()),
                Swap(typeof(Share), typeof(IShare), new BlockedShare()),
                Swap(typeof(CommunityToolkit.Maui.Storage.FileSaver), typeof(CommunityToolkit.Maui.Storage.IFileSaver), new BlockedFileSaver()),
                Swap(typeof(CommunityToolkit.Maui.Storage.FolderPicker), typeof(CommunityToolkit.Maui.Storage.IFolderPicker), new BlockedFolderPicker()),
            };
            // 値が差し替わっているか
            Active = FileSystem.AppDataDirectory == data && FileSystem.CacheDirectory == cache;
            AppLog.SetContext("monkey_workspace", Root);
            Console.WriteLine($"[Monkey] 作業場所：{(Active ? "移した" : "NG 移せなかった")} "
                + $"AppData {FileSystem.AppDataDirectory}・Cache {FileSystem.CacheDirectory}・差し替え {string.Join("／", done)}");
            // Active is true only when the static FileSystem accessors now report the new folders.
            // A failed FileSystem swap therefore makes entry fail, even if the other swaps worked.
            if (!Active)
            {
                // This is thrown inside the try and caught just below, so it is logged rather than
                // propagated. Active stays false, and Leave later does nothing.
                throw new InvalidOperationException("作業場所へ移せなかった（依頼主のデータに触るので monkey を始めない）");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Monkey] NG 作業場所を作れない：{ex.GetType().Name}: {ex.Message}");
            // Any failure along the way leaves Active false. That includes the delete, the folder
            // creation, the defaults read or the check above.
            Active = false;
        }
    }

    /// <summary>
    /// 作業場所を出る。ウインドウの大きさを依頼主の値へ書き戻し、作業場所を消す（ATOI_MONKEY_KEEP=1 の時は残す）。
    /// </summary>
    public static void Leave()
    {
        // Leave acts only after a successful EnterIfRequested, which is also what guarantees Root
        // is set.
        if (!Active)
        {
            return;
        }
        try
        {
            // The frame is restored only when a non-empty value was saved. If the key was absent
            // before the run, whatever frame the run wrote stays in place.
            if (_macWindowFrame is { Length: > 0 } frame)
            {
                // This writes straight to the standard defaults, overwriting the size left by the
                // test run. MonkeyPreferences does not route Set for this key to the real box.
                Foundation.NSUserDefaults.StandardUserDefaults.SetString(frame, MacWindowFrameKey);
                Console.WriteLine($"[Monkey] 窓の大きさを戻した：{frame}");
            }
        }
        catch {}
        // With ATOI_MONKEY_KEEP=1 the workspace is left for inspection, and the next
        // EnterIfRequested under the same setting also keeps it.
        if (Environment.GetEnvironmentVariable("ATOI_MONKEY_KEEP") == "1")
        {
            Console.WriteLine($"[Monkey] 作業場所を残す（ATOI_MONKEY_KEEP=1）：{Root}");
            return;
        }
        try
        {
            // A failed recursive delete is only logged, so leaving never throws.
            Directory.Delete(Root, true);
            Console.WriteLine($"[Monkey] 作業場所を消した：{Root}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Monkey] 作業場所を消せなかった：{ex.Message}");
        }
    }

    /// <summary>OS のファイルを選ぶ窓を、渡した実装へ差し替える。</summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicFields, typeof(FilePicker))]
    internal static void SwapFilePicker(IFilePicker picker)
        => Swap(typeof(FilePicker), typeof(IFilePicker), picker);

    /// <summary>
    /// 静的な入れ物（holder）の、iface を持つ書き換えられる静的フィールド（Lazy 包みも）を impl へ差し替える。
    /// 返すのは「型名 差し替えた数」。
    /// </summary>
    private static string Swap(Type holder, Type iface, object impl)
    {
        // Counts every field that received impl, including Lazy wrappers.
        var count = 0;
        // Both public and non-public static fields are searched, because the default instances
        // behind these static accessors may sit in either kind.
        foreach (var field in holder.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            try
            {
                // Readonly fields are skipped. A holder that keeps its default only in a readonly
                // field is left unchanged and reports a count of 0.
                if (field.IsInitOnly)
                {
                    continue;
                }
                // A field matches when its type is exactly the interface, or when it is a narrower
                // type that implements the interface and impl is an instance of it.
                if (field.FieldType == iface || (iface.IsAssignableFrom(field.FieldType) && field.FieldType.IsInstanceOfType(impl)))
                {
                    field.SetValue(null, impl);
                    count++;
                }
                else if (field.FieldType.IsGenericType
                    && field.FieldType.GetGenericTypeDefinition() == typeof(Lazy<>)
                    && field.FieldType.GetGenericArguments()[0] == iface)
                {
                    // A Lazy field of the interface type is replaced by a new Lazy of the same
                    // type built around impl through Activator, so callers reading Value get impl.
                    field.SetValue(null, Activator.CreateInstance(field.FieldType, new object[] { impl }));
                    count++;
                }
            }
            catch (Exception ex)
            {
                // A failure on one field is logged, and the loop goes on with the remaining
                // fields.
                Console.WriteLine($"[Monkey] {holder.Name}.{field.Name} を差し替えられない：{ex.Message}");
            }
        }
        return $"{holder.Name} {count}";
    }

    /// <summary>
    /// Root is empty until EnterIfRequested sets it to the _monkey folder under the real app data.
    /// </summary>
    public static string Root { get; private set; } = "";
    /// <summary>
    /// Holds the real app data path captured before the swap.
    /// </summary>
    private static string _realAppData = "";
    /// <summary>
    /// Holds the real cache path captured before the swap.
    /// </summary>
    private static string _realCache = "";

    /// <summary>
    /// OS の窓を開かないと決めた記録（表示の名→回数）。
    /// </summary>
    public static readonly Dictionary<string, int> BlockedCounts = new();

    /// <summary>
    /// Only the two directory properties are redirected. Package file reads still go to the
    /// original implementation, so bundled assets keep loading.
    /// </summary>
    private sealed class MonkeyFileSystem(IFileSystem inner, string data, string cache) : IFileSystem
    {
        public string CacheDirectory => cache;
        public string AppDataDirectory => data;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => inner.OpenAppPackageFileAsync(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => inner.AppPackageFileExistsAsync(filename);
    }

    /// <summary>
    /// Each store name is mapped to a monkey-only box. A null name becomes atoi_monkey, and a name
    /// x becomes atoi_monkey_x.
    /// </summary>
    private sealed class MonkeyPreferences(IPreferences inner) : IPreferences
    {
        // monkey 専用の名前の箱（依頼主の既定の箱へ触れない）
        private static string? Name(string? sharedName) => sharedName is null ? "atoi_monkey" : "atoi_monkey_" + sharedName;
        /// <summary>
        /// Real is true only for the default box combined with the window-frame key.
        /// </summary>
        private static bool Real(string key, string? sharedName)
            => sharedName is null && key == MacWindowFrameKey;
        /// <summary>
        /// ContainsKey is the only member that uses Real. Set, Get, Remove and Clear always go to
        /// the monkey box.
        /// </summary>
        public bool ContainsKey(string key, string? sharedName = null) => Real(key, sharedName) ? inner.ContainsKey(key, sharedName) : inner.ContainsKey(key, Name(sharedName));
        public void Remove(string key, string? sharedName = null) => inner.Remove(key, Name(sharedName));
        /// <summary>
        /// Clear with a null name empties atoi_monkey and never the owner's default box.
        /// </summary>
        public void Clear(string? sharedName = null) => inner.Clear(Name(sharedName));
        public void Set<T>(string key, T value, string? sharedName = null) => inner.Set(key, value, Name(sharedName));
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => inner.Get(key, defaultValue, Name(sharedName));
    }

    /// <summary>OS のファイルを選ぶ窓を開かない。選ばなかった時と同じ結果を返す。</summary>
    private sealed class BlockedFilePicker : IFilePicker
    {
        /// <summary>
        /// A null single result and an empty multiple result both look to the caller as if the user
        /// cancelled.
        /// </summary>
        public Task<FileResult?> PickAsync(PickOptions? options = null) { MonkeyWorkspace.Blocked("ファイルを選ぶ窓"); return Task.FromResult<FileResult?>(null); }
        public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null) { MonkeyWorkspace.Blocked("ファイルを選ぶ窓（いくつも）"); return Task.FromResult<IEnumerable<FileResult>>(Array.Empty<FileResult>()); }
    }

    /// <summary>
    /// Every request is counted and completes at once, and nothing is shared.
    /// </summary>
    private sealed class BlockedShare : IShare
    {
        public Task RequestAsync(Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest request) { MonkeyWorkspace.Blocked("共有の窓（文）"); return Task.CompletedTask; }
        public Task RequestAsync(Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest request) { MonkeyWorkspace.Blocked("共有の窓（ファイル）"); return Task.CompletedTask; }
        public Task RequestAsync(Microsoft.Maui.ApplicationModel.DataTransfer.ShareMultipleFilesRequest request) { MonkeyWorkspace.Blocked("共有の窓（いくつものファイル）"); return Task.CompletedTask; }
    }

    /// <summary>保存の窓を開かない。</summary>
    private sealed class BlockedFileSaver : CommunityToolkit.Maui.Storage.IFileSaver
    {
        /// <summary>
        /// The result carries a null path and a cancellation exception. The exception is returned,
        /// not thrown, so callers see an unsuccessful save instead of a crash.
        /// </summary>
        private static CommunityToolkit.Maui.Storage.FileSaverResult No()
        {
            MonkeyWorkspace.Blocked("保存の窓");
            // キャンセル＝保存をやめた。落ちず戻る
            return new CommunityToolkit.Maui.Storage.FileSaverResult(null, new OperationCanceledException("monkey は保存の窓を開かない"));
        }
        /// <summary>
        /// All four overloads ignore their arguments. The stream is not read here, so the caller
        /// still owns it.
        /// </summary>
        public Task<CommunityToolkit.Maui.Storage.FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
        public Task<CommunityToolkit.Maui.Storage.FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
        public Task<CommunityToolkit.Maui.Storage.FileSaverResult> SaveAsync(string fileName, Stream stream, System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
        public Task<CommunityToolkit.Maui.Storage.FileSaverResult> SaveAsync(string fileName, Stream stream, System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
    }

    /// <summary>フォルダを選ぶ窓を開かない。</summary>
    private sealed class BlockedFolderPicker : CommunityToolkit.Maui.Storage.IFolderPicker
    {
        /// <summary>
        /// The folder picker returns a null folder with a returned cancellation exception, in the
        /// same way as the file saver.
        /// </summary>
        private static CommunityToolkit.Maui.Storage.FolderPickerResult No()
        {
            MonkeyWorkspace.Blocked("フォルダを選ぶ窓");
            return new CommunityToolkit.Maui.Storage.FolderPickerResult(null, new OperationCanceledException("monkey はフォルダを選ぶ窓を開かない"));
        }
        /// <summary>
        /// Both overloads ignore the initial path and the cancellation token.
        /// </summary>
        public Task<CommunityToolkit.Maui.Storage.FolderPickerResult> PickAsync(string initialPath, System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
        public Task<CommunityToolkit.Maui.Storage.FolderPickerResult> PickAsync(System.Threading.CancellationToken cancellationToken = default) => Task.FromResult(No());
    }

    /// <summary>
    /// Callers that check IsCaptureSupported skip capture entirely, and any capture call made
    /// anyway is still counted and returns nothing.
    /// </summary>
    private sealed class BlockedMediaPicker : IMediaPicker
    {
        public bool IsCaptureSupported => false;
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("写真を選ぶ窓"); return Task.FromResult<FileResult?>(null); }
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("写真を選ぶ窓（いくつも）"); return Task.FromResult(new List<FileResult>()); }
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("カメラで撮る"); return Task.FromResult<FileResult?>(null); }
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("動画を選ぶ窓"); return Task.FromResult<FileResult?>(null); }
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("動画を選ぶ窓（いくつも）"); return Task.FromResult(new List<FileResult>()); }
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) { MonkeyWorkspace.Blocked("カメラで動画を撮る"); return Task.FromResult<FileResult?>(null); }
    }
}
