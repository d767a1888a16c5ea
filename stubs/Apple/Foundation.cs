/*
 * Stands in for Apple's Foundation binding (Foundation namespace): the object base with its
 * registration attributes, strings, data, numbers, URLs (with resource values kept for the
 * process), sets, the main bundle laid out like a Mac app bundle around the program's folder, user defaults kept in a JSON file per suite under the app
 * data folder, locale, process info, user activities, notifications and errors. Only the members
 * the app calls are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Foundation;

/// <summary>Names a class for the Objective-C runtime; here it only labels the type.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute() { }
    public RegisterAttribute(string name) => Name = name;
    public string? Name { get; }
}

/// <summary>Exports a member under a selector; the stand-in host calls exported members by selector.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute() { }
    public ExportAttribute(string selector) => Selector = selector;
    public string? Selector { get; }
}

/// <summary>The root object. Its handle is a pinned weak GC handle, so it is non-zero and unique.</summary>
public class NSObject : IDisposable
{
    GCHandle _self;

    public NSObject() => _self = GCHandle.Alloc(this, GCHandleType.Weak);

    public IntPtr Handle => _self.IsAllocated ? GCHandle.ToIntPtr(_self) : IntPtr.Zero;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_self.IsAllocated) _self.Free();
    }

    ~NSObject() => Dispose(false);
}

public enum NSStringEncoding : ulong
{
    ASCIIStringEncoding = 1,
    UTF8 = 4,
    Unicode = 10,
}

public class NSString : NSObject
{
    readonly string _value;

    public NSString(string value) => _value = value ?? "";

    public static NSString? FromData(NSData data, NSStringEncoding encoding)
    {
        if (data is null) return null;
        var enc = encoding switch
        {
            NSStringEncoding.ASCIIStringEncoding => Encoding.ASCII,
            NSStringEncoding.Unicode => Encoding.Unicode,
            _ => Encoding.UTF8,
        };
        return new NSString(enc.GetString(data.ToArray()));
    }

    public override string ToString() => _value;

    public static implicit operator string(NSString s) => s?._value!;
}

public class NSData : NSObject
{
    readonly byte[] _bytes;

    public NSData(byte[] bytes) => _bytes = bytes ?? Array.Empty<byte>();

    public static NSData FromString(string s, NSStringEncoding encoding)
        => new(encoding == NSStringEncoding.Unicode ? Encoding.Unicode.GetBytes(s) : Encoding.UTF8.GetBytes(s));

    public byte[] ToArray() => (byte[])_bytes.Clone();
}

public class NSUrl : NSObject
{
    readonly Uri? _uri;
    readonly string _text;

    public NSUrl(string text)
    {
        _text = text;
        Uri.TryCreate(text, UriKind.Absolute, out _uri);
    }

    public static NSUrl FromFilename(string path) => new(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

    /// <summary>Null for text that is no URL, as on Apple.</summary>
    public static NSUrl? FromString(string text)
        => Uri.TryCreate(text, UriKind.Absolute, out _) ? new NSUrl(text) : null;

    public string? AbsoluteString => _uri?.OriginalString ?? _text;
    public string? Path => _uri is null ? null : _uri.IsFile ? _uri.LocalPath : _uri.AbsolutePath;

    public static NSString IsExcludedFromBackupKey { get; } = new("NSURLIsExcludedFromBackupKey");

    static readonly Dictionary<(string Path, string Key), NSObject> Resources = new();

    /// <summary>
    /// Sets a resource value of the file at this URL. This host makes no backups, so the value is
    /// kept for the process only; a URL that names no existing file gets an error, as on Apple.
    /// </summary>
    public bool SetResource(NSString key, NSObject value, out NSError? error)
    {
        var path = _uri is { IsFile: true } ? _uri.LocalPath : null;
        if (path is null || !(File.Exists(path) || Directory.Exists(path)))
        {
            error = new NSError("NSCocoaErrorDomain", 4, "The file doesn't exist: " + _text);
            return false;
        }
        lock (Resources) Resources[(path, key.ToString())] = value;
        error = null;
        return true;
    }

    public override string ToString() => AbsoluteString ?? "";
}

public class NSNumber : NSObject
{
    readonly double _value;

    NSNumber(double value) => _value = value;

    public static NSNumber FromBoolean(bool value) => new(value ? 1 : 0);

    public bool BoolValue => _value != 0;
}

public class NSDictionary : NSObject
{
    /// <summary>The launch options: the host launches with none.</summary>
    public NSDictionary() { }
}

public class NSSet : NSObject, IEnumerable<NSObject>
{
    protected readonly List<NSObject> Items;

    public NSSet(params NSObject[] items) => Items = items.Distinct().ToList();

    public IEnumerator<NSObject> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class NSSet<T> : NSSet, IEnumerable<T> where T : NSObject
{
    public NSSet(params T[] items) : base(items) { }

    public new IEnumerator<T> GetEnumerator() => Items.Cast<T>().GetEnumerator();
}

/// <summary>Drains nothing: the .NET collector owns every object here.</summary>
public class NSAutoreleasePool : NSObject { }

public class NSError : NSObject
{
    public NSError(string domain, nint code, string description)
    {
        Domain = domain;
        Code = code;
        LocalizedDescription = description;
    }

    public string Domain { get; }
    public nint Code { get; }
    public string LocalizedDescription { get; }

    public override string ToString() => $"{Domain} {Code}: {LocalizedDescription}";
}

/// <summary>
/// The app's bundle, laid out as on a Mac: the program's folder stands for Contents/MonoBundle,
/// so the bundle is two folders up and its resources sit in Contents/Resources beside it.
/// </summary>
public class NSBundle : NSObject
{
    public static NSBundle MainBundle { get; } = new();

    static string Base => AppContext.BaseDirectory;

    public string BundlePath => System.IO.Path.GetFullPath(System.IO.Path.Combine(Base, "..", ".."));
    public string? ResourcePath => System.IO.Path.GetFullPath(System.IO.Path.Combine(Base, "..", "Resources"));
}

/// <summary>Where the stand-in keeps the app's own files (the sandbox container on a Mac).</summary>
public static class AppleFolders
{
    /// <summary>Set by the host from the delegate's assembly; the program's name until then.</summary>
    public static string AppName { get; set; } =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "App";

    /// <summary>$XDG_DATA_HOME (or ~/.local/share) / app name.</summary>
    public static string AppData => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppName);

    /// <summary>$XDG_CACHE_HOME (or ~/.cache) / app name.</summary>
    public static string Cache
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrEmpty(root))
                root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return System.IO.Path.Combine(root, AppName);
        }
    }
}

/// <summary>
/// A suite of defaults, kept as one JSON object in AppData/Preferences/&lt;suite&gt;.json and
/// written through on every change.
/// </summary>
public class NSUserDefaults : NSObject
{
    static readonly Dictionary<string, NSUserDefaults> Suites = new(StringComparer.Ordinal);
    const string StandardName = "standard";

    readonly string _name;
    JsonObject? _values;

    NSUserDefaults(string name) => _name = name;

    public static NSUserDefaults StandardUserDefaults => Suite(null);

    /// <summary>The suite of that name (the standard one for null), one instance per name.</summary>
    public static NSUserDefaults Suite(string? suiteName)
    {
        var name = string.IsNullOrEmpty(suiteName) ? StandardName : suiteName;
        lock (Suites)
        {
            if (!Suites.TryGetValue(name, out var s)) Suites[name] = s = new NSUserDefaults(name);
            return s;
        }
    }

    string FilePath => System.IO.Path.Combine(AppleFolders.AppData, "Preferences", Safe(_name) + ".json");

    static string Safe(string n) => string.Concat(n.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    JsonObject Values
    {
        get
        {
            if (_values != null) return _values;
            try
            {
                _values = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
            }
            catch (JsonException) { _values = null; }
            return _values ??= new JsonObject();
        }
    }

    void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, Values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, true);
    }

    public JsonNode? ValueForKey(string key) { lock (this) return Values[key]?.DeepClone(); }

    public bool ContainsKey(string key) { lock (this) return Values.ContainsKey(key); }

    /// <summary>Stores the value as its JSON text reads back, so a number comes back as any number type.</summary>
    public void SetValue(JsonNode? value, string key)
    {
        lock (this)
        {
            Values[key] = value is null ? null : JsonNode.Parse(value.ToJsonString());
            Save();
        }
    }

    public void RemoveObject(string key)
    {
        lock (this)
        {
            if (Values.Remove(key)) Save();
        }
    }

    public void RemoveAll()
    {
        lock (this)
        {
            Values.Clear();
            Save();
        }
    }

    public string? StringForKey(string key)
    {
        lock (this) return Values[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    public void SetString(string value, string key) => SetValue(JsonValue.Create(value), key);
}

public class NSLocale : NSObject
{
    /// <summary>The user's languages, most wanted first, from LANGUAGE and LANG (e.g. "ja_JP.UTF-8" gives "ja-JP").</summary>
    public static string[] PreferredLanguages
    {
        get
        {
            var list = new List<string>();
            foreach (var v in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
            {
                var raw = Environment.GetEnvironmentVariable(v);
                if (string.IsNullOrEmpty(raw)) continue;
                foreach (var part in raw.Split(':', StringSplitOptions.RemoveEmptyEntries))
                {
                    var tag = part.Split('.', '@')[0].Replace('_', '-');
                    if (tag is "C" or "POSIX" || tag.Length == 0) continue;
                    if (!list.Contains(tag)) list.Add(tag);
                }
            }
            if (list.Count == 0) list.Add(System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : "en");
            return list.ToArray();
        }
    }
}

public enum NSProcessInfoThermalState : long
{
    Nominal,
    Fair,
    Serious,
    Critical,
}

public class NSProcessInfo : NSObject
{
    public static NSProcessInfo ProcessInfo { get; } = new();

    /// <summary>No thermal sensor is read here: the state is always nominal.</summary>
    public NSProcessInfoThermalState ThermalState => NSProcessInfoThermalState.Nominal;
}

public static class NSUserActivityType
{
    public static NSString BrowsingWeb { get; } = new("NSUserActivityTypeBrowsingWeb");
}

public class NSUserActivity : NSObject
{
    public NSUserActivity(string activityType) => ActivityType = activityType;

    public string ActivityType { get; }
    public NSUrl? WebPageUrl { get; set; }
}

public class NSNotification : NSObject { }

/// <summary>
/// Keeps the app's observers. Nothing on this host changes under the app (no audio route or device
/// comes or goes), so no notification is ever posted to them.
/// </summary>
public class NSNotificationCenter : NSObject
{
    public static NSNotificationCenter DefaultCenter { get; } = new();

    sealed class Observer : NSObject
    {
        public required string Name;
        public required Action<NSNotification> Handler;
        public NSObject? From;
    }

    readonly List<Observer> _observers = new();

    public NSObject AddObserver(NSString name, Action<NSNotification> notify, NSObject? fromObject)
    {
        var o = new Observer { Name = name.ToString(), Handler = notify, From = fromObject };
        lock (_observers) _observers.Add(o);
        return o;
    }

    public void RemoveObserver(NSObject observer)
    {
        lock (_observers) _observers.RemoveAll(o => ReferenceEquals(o, observer));
    }
}
