/*
 * Stands in for MAUI Essentials' Apple implementations, which plain net10.0 lacks (there they
 * throw): the host installs these defaults at launch, swapping the static defaults the way the
 * app's Diagnostics/MonkeyWorkspace does. FileSystem keeps app data and cache in the stand-in's
 * folders and opens package files from the program's folder (where src/Resources/Raw is copied);
 * Preferences live in NSUserDefaults suites (JSON files); MainThread runs on the main loop;
 * device and display info describe a Mac; Clipboard is kept in memory; Share, Launcher, Browser
 * and haptics record what was asked; the file and media pickers answer with the files named in
 * ATOI_PICK_FILES (paths joined by the path separator) that suit the asked file types, or as
 * cancelled when none does; picked files open for reading. Permissions and the picker's file
 * types are patched in (EssentialsPatches.cs).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui;

public static class AppleEssentials
{
    /// <summary>Everything the app asked the OS to show or open (share sheets, links, haptics), in order.</summary>
    public static readonly List<string> Requests = new();

    internal static void Record(string what)
    {
        lock (Requests) Requests.Add(what);
        Console.WriteLine("[Host] " + what);
    }

    public static void Install(MainLoop loop)
    {
        Set(typeof(FileSystem), "SetCurrent", new AppleFileSystem());
        Set(typeof(Preferences), "SetDefault", new ApplePreferences());
        Set(typeof(DeviceInfo), "SetCurrent", new AppleDeviceInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new AppleDeviceDisplay());
        Set(typeof(AppInfo), "SetCurrent", new AppleAppInfo());
        Set(typeof(Clipboard), "SetDefault", new AppleClipboard());
        Set(typeof(Share), "SetDefault", new AppleShare());
        Set(typeof(Launcher), "SetDefault", new AppleLauncher());
        Set(typeof(Browser), "SetDefault", new AppleBrowser());
        Set(typeof(HapticFeedback), "SetDefault", new AppleHaptics());
        Set(typeof(FilePicker), "SetDefault", new ApplePicker());
        Set(typeof(MediaPicker), "SetDefault", new ApplePicker());
        EssentialsPatches.Install();
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { (Func<bool>)(() => loop.IsMainThread), (Action<Action>)loop.Post });
    }

    /// <summary>Calls the holder's internal setter (SetCurrent or SetDefault) with the implementation.</summary>
    static void Set(Type holder, string setter, object impl)
        => holder.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, new[] { impl });

    sealed class AppleFileSystem : IFileSystem
    {
        public string CacheDirectory => Made(AppleFolders.Cache);
        public string AppDataDirectory => Made(AppleFolders.AppData);

        static string Made(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string PackagePath(string filename)
            => Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', '/').TrimStart('/'));

        public Task<Stream> OpenAppPackageFileAsync(string filename)
            => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename)
            => Task.FromResult(File.Exists(PackagePath(filename)));
    }

    /// <summary>Values are kept as JSON values in the suite (null name: the standard one), dates as binary ticks.</summary>
    sealed class ApplePreferences : IPreferences
    {
        static NSUserDefaults Suite(string? sharedName) => NSUserDefaults.Suite(sharedName);

        public bool ContainsKey(string key, string? sharedName = null) => Suite(sharedName).ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => Suite(sharedName).RemoveObject(key);
        public void Clear(string? sharedName = null) => Suite(sharedName).RemoveAll();

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            if (value is null) { Remove(key, sharedName); return; }
            JsonNode node = value switch
            {
                DateTime d => JsonValue.Create(d.ToBinary()),
                DateTimeOffset o => JsonValue.Create(o.ToString("O", CultureInfo.InvariantCulture)),
                _ => JsonValue.Create(value)!,
            };
            Suite(sharedName).SetValue(node, key);
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            if (Suite(sharedName).ValueForKey(key) is not JsonValue v) return defaultValue;
            try
            {
                object? result = typeof(T) switch
                {
                    var t when t == typeof(DateTime) => DateTime.FromBinary(v.GetValue<long>()),
                    var t when t == typeof(DateTimeOffset) => DateTimeOffset.Parse(v.GetValue<string>(), CultureInfo.InvariantCulture),
                    _ => v.GetValue<T>(),
                };
                return (T)result!;
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or InvalidCastException)
            {
                return defaultValue;
            }
        }
    }

    sealed class AppleDeviceInfo : IDeviceInfo
    {
        public string Model => "Mac";
        public string Manufacturer => "Apple";
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.MacCatalyst;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    /// <summary>A 1920×1080-point display at scale 2.</summary>
    sealed class AppleDeviceDisplay : IDeviceDisplay
    {
        /// <summary>
        /// Setting this only stores the flag, while the real implementation keeps the display from
        /// sleeping.
        /// </summary>
        public bool KeepScreenOn { get; set; }

        public DisplayInfo MainDisplayInfo
        {
            get
            {
                var s = UIKit.UIScreen.MainScreen;
                var scale = (double)s.Scale;
                // The orientation, rotation and the 60 Hz refresh rate are fixed here, whatever
                // the screen reports.
                return new DisplayInfo((double)s.Bounds.Width * scale, (double)s.Bounds.Height * scale, scale,
                    DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
            }
        }

        /// <summary>
        /// This event is never raised here.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;
    }

    sealed class AppleAppInfo : IAppInfo
    {
        static Assembly App => MauiUIApplicationDelegate.Current?.GetType().Assembly
            ?? Assembly.GetEntryAssembly() ?? typeof(AppleAppInfo).Assembly;

        public string PackageName => AppleFolders.AppName;
        public string Name => App.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? AppleFolders.AppName;
        public string VersionString => Version.ToString(3);
        public Version Version => App.GetName().Version ?? new Version(1, 0, 0);
        public string BuildString => Version.Revision >= 0 ? Version.Revision.ToString(CultureInfo.InvariantCulture) : "0";
        /// <summary>
        /// This only records the request, while the real method opens the app's settings.
        /// </summary>
        public void ShowSettingsUI() => Record("settings");
        /// <summary>
        /// This is always dark here, while the real value follows the system appearance.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    sealed class AppleClipboard : IClipboard
    {
        string? _text;

        public Task SetTextAsync(string? text)
        {
            _text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public bool HasText => !string.IsNullOrEmpty(_text);
        public Task<string?> GetTextAsync() => Task.FromResult(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
    }

    sealed class AppleShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) { Record($"share text: {request.Text ?? request.Uri}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest request) { Record($"share file: {request.File?.FullPath}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            Record("share files: " + string.Join(", ", request.Files?.Select(f => f.FullPath) ?? Enumerable.Empty<string>()));
            return Task.CompletedTask;
        }
    }

    sealed class AppleLauncher : ILauncher
    {
        /// <summary>
        /// Every URI counts as openable here, while the real launcher asks the system whether an
        /// app handles it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Record($"open: {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { Record($"open file: {request.File?.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    sealed class AppleBrowser : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { Record($"browse: {uri}"); return Task.FromResult(true); }
    }

    sealed class AppleHaptics : IHapticFeedback
    {
        public bool IsSupported => false;
        public void Perform(HapticFeedbackType type) => Record($"haptic: {type}");
    }

    /// <summary>Answers pickers with the files named in ATOI_PICK_FILES that exist and suit the request.</summary>
    sealed class ApplePicker : IFilePicker, IMediaPicker
    {
        static readonly string[] Photos = { ".jpg", ".jpeg", ".png", ".heic", ".gif", ".bmp", ".webp", ".tif", ".tiff" };
        static readonly string[] Videos = { ".mp4", ".mov", ".m4v" };

        static List<FileResult> Named(Func<string, bool> fits)
            => (Environment.GetEnvironmentVariable("ATOI_PICK_FILES") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(p => File.Exists(p) && fits(p))
                .Select(p => Readable.Value(Path.GetFullPath(p)))
                .ToList();

        /// <summary>
        /// Makes picked files that open for reading. FileResult reads through an internal platform
        /// method that plain net10.0 leaves throwing, so a subclass overriding it with a plain
        /// File.OpenRead of the full path is built once at run time (the runtime allows the
        /// override under IgnoresAccessChecksTo).
        /// </summary>
        static readonly Lazy<Func<string, FileResult>> Readable = new(() =>
        {
            var essentials = typeof(FileResult).Assembly;
            var ab = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AppleHostFiles"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
            ab.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(
                typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) })!, new object[] { essentials.GetName().Name! }));
            var tb = ab.DefineDynamicModule("AppleHostFiles").DefineType("PickedFile", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
            var ctor = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(string) });
            var il = ctor.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            il.Emit(System.Reflection.Emit.OpCodes.Call, typeof(FileResult).GetConstructor(new[] { typeof(string) })!);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var open = tb.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            il.Emit(System.Reflection.Emit.OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetGetMethod()!);
            il.Emit(System.Reflection.Emit.OpCodes.Call, typeof(File).GetMethod(nameof(File.OpenRead), new[] { typeof(string) })!);
            il.Emit(System.Reflection.Emit.OpCodes.Call, typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(typeof(Stream)));
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            tb.DefineMethodOverride(open, baseOpen);
            var type = tb.CreateType();
            return path => (FileResult)Activator.CreateInstance(type, path)!;
        });

        /// <summary>The extensions of the uniform type identifiers the program names.</summary>
        static readonly Dictionary<string, string[]> TypeExtensions = new()
        {
            ["public.plain-text"] = new[] { ".txt" }, ["public.text"] = new[] { ".txt", ".json", ".csv", ".lrc" },
            ["public.json"] = new[] { ".json" }, ["com.microsoft.waveform-audio"] = new[] { ".wav" },
            ["public.mpeg-4-audio"] = new[] { ".m4a" }, ["public.mp3"] = new[] { ".mp3" },
            ["public.png"] = new[] { ".png" }, ["public.jpeg"] = new[] { ".jpg", ".jpeg" }, ["com.adobe.pdf"] = new[] { ".pdf" },
            ["public.image"] = Photos, ["public.movie"] = Videos, ["public.video"] = Videos,
        };

        static Func<string, bool> Suits(PickOptions? options)
        {
            if (options?.FileTypes?.Value?.Contains("public.item") == true) return _ => true;
            var types = options?.FileTypes?.Value?
                .SelectMany(t => TypeExtensions.TryGetValue(t, out var exts) ? exts : new[] { t })
                .Where(t => t.StartsWith('.') || !t.Contains('.')).ToArray();
            // Other uniform type identifiers can't be checked here: any file suits.
            if (types is null || types.Length == 0) return _ => true;
            return p => types.Any(t => string.Equals(Path.GetExtension(p), t.StartsWith('.') ? t : "." + t, StringComparison.OrdinalIgnoreCase));
        }

        static bool Is(string p, string[] exts) => exts.Contains(Path.GetExtension(p).ToLowerInvariant());

        public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(Named(Suits(options)).FirstOrDefault());
        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => Task.FromResult<IEnumerable<FileResult>?>(Named(Suits(options)));

        public bool IsCaptureSupported => false;
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Named(p => Is(p, Photos)).FirstOrDefault());
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(Named(p => Is(p, Photos)));
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult(Named(p => Is(p, Videos)).FirstOrDefault());
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(Named(p => Is(p, Videos)));
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    }
}
