/*
 * Captures console and trace output into a fixed-size in-memory ring of timestamped lines, writes
 * that ring to disk on a timer, and turns unhandled, unobserved, marshalled and explicitly caught
 * exceptions into JSON reports in an outbox folder. Install must run first: it picks the storage
 * folder, reads the previous run's marker and ring before anything overwrites them, hooks
 * Console.Out and Trace, subscribes to the exception events, then writes a fresh marker and starts
 * a ten-second flush timer. Each report reduces the exception to a core, normalizes its stack into
 * frame names, hashes them into a fingerprint, writes the report with app, device, memory, context
 * and recent log lines, then raises Reported. The marker file stays on disk until a clean exit
 * deletes it, so finding one still marked "running" at startup means the previous run stopped in
 * the foreground, and that is reported too.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using NorroRia.Utilities;

namespace NorroRia.Diagnostics;

/// <summary>
/// All state is static. Flush and WriteMarker return early while Dir is still empty, so before
/// Install they do nothing.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Number of lines kept in memory; once more lines than this have been appended, the oldest
    /// slots are overwritten in turn.
    /// </summary>
    public const int RingSize = 2000;
    /// <summary>
    /// Lines of recent log attached to each report; the same number also caps the message text in
    /// the one-line console summary of a report.
    /// </summary>
    private const int TailLines = 200;
    /// <summary>
    /// Longer lines are cut to this length and given a suffix with their original length.
    /// </summary>
    private const int MaxLineChars = 2000;
    /// <summary>
    /// The outbox keeps at most this many .json reports; TrimOutbox deletes the oldest by file
    /// name.
    /// </summary>
    private const int MaxOutboxFiles = 300;

    /// <summary>
    /// Line number k (counting from zero over the whole run) lives in slot k % RingSize.
    /// </summary>
    private static readonly string[] _ring = new string[RingSize];
    /// <summary>
    /// Total lines ever appended, never capped; it is both the next write position and the line
    /// count. Guarded by _lock.
    /// </summary>
    private static long _written = 0L;
    /// <summary>
    /// Value of _written at the last successful flush. Starting at -1 means the first Flush always
    /// writes, even with zero lines, because 0 differs from -1.
    /// </summary>
    private static long _flushedAt = -1L;
    /// <summary>
    /// Guards _ring and _written together so a slot and the counter never disagree.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Serializes writes to ring.log, report files and the marker file. Flush takes this lock and
    /// then _lock inside it via Tail.
    /// </summary>
    private static readonly object _fileLock = new object();
    private static Timer _timer;
    /// <summary>
    /// Makes Install run its body once; later calls return at once.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Key/value pairs copied into every report's "context" object; the "page" key is also written
    /// into the marker.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _context =
        new ConcurrentDictionary<string, string>();
    /// <summary>
    /// Remembers exceptions already reported without keeping them alive, so one exception that
    /// reaches several hooks produces a single report.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, object> _reported =
        new ConditionalWeakTable<Exception, object>();
    /// <summary>
    /// Reports written during this run, counted with Interlocked.
    /// </summary>
    private static int _reports;

    /// <summary>
    /// Raised after each report file is written, with a short summary; exceptions thrown by
    /// handlers are swallowed.
    /// </summary>
    public static event Action<DiagReport> Reported;

    public static string Dir { get; private set; } = "";

    public static string OutboxDir
    {
        get
        {
            return Path.Combine(Dir, "outbox");
        }
    }

    public static string RingPath
    {
        get
        {
            return Path.Combine(Dir, "ring.log");
        }
    }

    private static string MarkerPath
    {
        get
        {
            return Path.Combine(Dir, "running.json");
        }
    }

    public static int ReportCount
    {
        get
        {
            return _reports;
        }
    }

    /// <summary>
    /// Entry point; the order of steps below matters because later steps depend on Dir and on the
    /// files read before they are overwritten.
    /// </summary>
    public static void Install()
    {
        if (_installed)
            return;

        _installed = true;
        try
        {
            // Preferred location is under the app data folder; if creating it throws, a folder
            // under the temp path is used instead.
            Dir = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                "diag");
            Directory.CreateDirectory(OutboxDir);
        }
        catch (Exception ex)
        {
            Dir = Path.Combine(Path.GetTempPath(), "atoi_diag");
            Directory.CreateDirectory(OutboxDir);
            Console.WriteLine(
                $"[AppLog] 溜め場を作れない → {Dir}（{ex.Message}）");
        }

        // The marker and ring from the previous run are read here, before WriteMarker and the
        // first Flush replace them; CheckPreviousRun works from these strings. A read failure
        // leaves them null.
        string prevRing = null;
        string prevMarker = null;
        try
        {
            if (File.Exists(MarkerPath))
                prevMarker = File.ReadAllText(MarkerPath);

        }
        catch
        {
        }

        try
        {
            if (File.Exists(RingPath))
                prevRing = File.ReadAllText(RingPath);

        }
        catch
        {
        }

        try
        {
            // The original console writer is kept inside TeeWriter, so output still reaches it
            // while each complete line is also added to the ring.
            var prev = Console.Out;
            Console.SetOut(new TeeWriter(prev));
        }
        catch
        {
        }

        InstallDebugCapture();
        // Non-Exception objects thrown are wrapped in an Exception carrying their text so they
        // still go through Report; when the runtime is terminating, that is passed as the "where"
        // value.
        AppDomain.CurrentDomain.UnhandledException +=
            delegate(object _, UnhandledExceptionEventArgs e)
            {
                Exception exceptionObject = e.ExceptionObject as Exception;
                if (exceptionObject == null)
                    exceptionObject = new Exception(
                        e.ExceptionObject?.ToString() ?? "（中身の無い例外）");

                Report(exceptionObject,
                    "AppDomain.UnhandledException", 3,
                    e.IsTerminating ? "落ちる" : null);
            };
        // Unobserved task exceptions are reported at severity 2, the background level.
        TaskScheduler.UnobservedTaskException +=
            delegate(object _,
                UnobservedTaskExceptionEventArgs e)
            {
                Report(e.Exception,
                    "TaskScheduler.UnobservedTaskException", 2);
            };
        // Managed exceptions about to cross into Objective-C are reported at severity 3, with the
        // exception mode as the "where" value.
        ObjCRuntime.Runtime.MarshalManagedException +=
            delegate(object _,
                ObjCRuntime.MarshalManagedExceptionEventArgs e)
            {
                Report(e.Exception,
                    "ObjCRuntime.MarshalManagedException", 3,
                    e.ExceptionMode.ToString());
            };
        // The live log is opened before the first Log call, so the startup line below already
        // reaches live.log through TeeWriter and Append.
        StartLiveLogIfAsked();
        Log($"[AppLog] 始めた：溜め場 {Dir}・版 {BuildText()}");
        CheckPreviousRun(prevMarker, prevRing);
        // From here the marker says this run is "running"; only MarkCleanExit removes it again.
        WriteMarker();
        // Flushes every ten seconds after a ten-second delay; Flush itself skips the write when no
        // line was added since the last one.
        _timer = new Timer(delegate(object _) { Flush(); }, null, 10000, 10000);
    }

    /// <summary>
    /// Severity levels used across the class: 3 for unhandled, 2 for background, 1 for caught
    /// exceptions.
    /// </summary>
    public static void ReportUnhandled(Exception ex, string source)
    {
        Report(ex, source, 3);
    }

    public static void ReportBackground(Exception ex,
        string source)
    {
        Report(ex, source, 2);
    }

    /// <summary>
    /// Severity 1, with the caller's location stored as "where" and the source fixed to "Caught".
    /// </summary>
    public static void Caught(Exception ex, string where)
    {
        Report(ex, "Caught", 1, where);
    }

    /// <summary>
    /// A null value removes the key. Changing "page" rewrites the marker at once, so after an
    /// abnormal end the marker names the last page shown.
    /// </summary>
    public static void SetContext(string key, string value)
    {
        if (value == null)
        {
            string ignored;
            _context.TryRemove(key, out ignored);
        }
        else
        {
            _context[key] = value;
        }

        if (key == "page")
            WriteMarker();
    }

    public static string GetContext(string key)
    {
        string value;
        if (_context.TryGetValue(key, out value))
            return value;

        return null;
    }

    /// <summary>
    /// Written into the marker; CheckPreviousRun treats any value other than "running" as a stop
    /// while in the background.
    /// </summary>
    private static string _state = "running";

    /// <summary>
    /// While MonkeyWorkspace.Active is true the state is left as it is, but the marker is still
    /// rewritten and the ring flushed, so the files on disk are current when the app leaves the
    /// foreground.
    /// </summary>
    public static void SetForeground(bool foreground)
    {
        if (!MonkeyWorkspace.Active)
            _state = foreground ? "running" : "background";

        WriteMarker();
        Flush();
    }

    /// <summary>
    /// Flushes first so ring.log holds the last lines, then deletes the marker so the next start
    /// does not report this run; a failed delete is ignored.
    /// </summary>
    public static void MarkCleanExit(string why)
    {
        Log($"[AppLog] ふつうに終わる（{why}）→ 走っている印を消す");
        Flush();
        try
        {
            File.Delete(MarkerPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: a 2500-character text keeps its first 2000 characters plus a suffix giving 2500.
    /// Each line gets a local time stamp with milliseconds and the managed thread id.
    /// </summary>
    internal static void Append(string text)
    {
        if (text.Length > MaxLineChars)
            text = text.Substring(0, MaxLineChars) + $"…（{text.Length} 字）";

        string line =
            $"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {text}";
        lock (_lock)
        {
            // With _written at 2003, slot 2003 % 2000 = 3 is overwritten and the count becomes
            // 2004.
            _ring[_written % RingSize] = line;
            _written++;
        }

        // _live is read once into a local; the writer is locked because Append runs on many
        // threads, and any write failure is ignored so logging never throws.
        var live = _live;
        if (live != null)
        {
            try
            {
                lock (live)
                    live.WriteLine(line);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// When this file exists in Dir at startup, the live log is turned on.
    /// </summary>
    public static string LiveLogSwitchPath
    {
        get
        {
            return Path.Combine(Dir, "live_log_on");
        }
    }

    public static string LiveLogPath
    {
        get
        {
            return Path.Combine(Dir, "live.log");
        }
    }

    private static StreamWriter _live;

    /// <summary>
    /// Turned on by the environment variable being exactly "1" or by the switch file. live.log is
    /// recreated each start, opened with sharing so it can be read and deleted while being written,
    /// and AutoFlush puts every line on disk as it is appended.
    /// </summary>
    private static void StartLiveLogIfAsked()
    {
        try
        {
            if (Environment.GetEnvironmentVariable("ATOI_LIVE_LOG") != "1"
                && !File.Exists(LiveLogSwitchPath))
                return;

            _live = new StreamWriter(
                new FileStream(LiveLogPath, FileMode.Create, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete),
                new UTF8Encoding(false)) { AutoFlush = true };
            // Logs every thrown exception, including ones that are caught later, with the throw
            // site and up to twelve calling frames; it only exists while the live log is on.
            AppDomain.CurrentDomain.FirstChanceException +=
                delegate(object _, FirstChanceExceptionEventArgs e)
                {
                    // Formatting or appending could itself throw, which would raise this event
                    // again on the same thread; the per-thread flag stops that recursion.
                    if (_inFirstChance)
                        return;

                    _inFirstChance = true;
                    try
                    {
                        Exception ex = e.Exception;
                        // Skipping one frame leaves out this handler itself.
                        var frames = new StackTrace(1, false).GetFrames()
                            .Take(12).Select(delegate(StackFrame f)
                            {
                                MethodBase mb = f.GetMethod();
                                if (mb == null)
                                    return "?";

                                return mb.DeclaringType?.FullName + "."
                                    + mb.Name;
                            });
                        // First line of the exception's own stack trace, i.e. where it was thrown.
                        string thrownAt = ex.StackTrace?.Split('\n')
                            .FirstOrDefault()?.Trim();
                        Append(
                            $"[FirstChance] {ex.GetType().FullName} 0x{ex.HResult:X8}：{ex.Message} ／ 投げた所 {thrownAt} ／ {string.Join(" ← ", frames)}");
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _inFirstChance = false;
                    }
                };
            Log($"[AppLog] 開発用：1 行ずつすぐ書く（{LiveLogPath}）");
        }
        catch (Exception ex)
        {
            // Cleared so Append never uses a writer whose setup failed.
            _live = null;
            Console.WriteLine($"[AppLog] 1 行ずつ書く所を開けない（{ex.Message}）");
        }
    }

    /// <summary>
    /// Returns the last min(n, RingSize, _written) lines, oldest first. Example: _written 2500 and
    /// n 200 gives c 200, i from 2300 to 2499, read from slots 300 to 499. Slots never written read
    /// as "".
    /// </summary>
    public static List<string> Tail(int n)
    {
        lock (_lock)
        {
            long c = Math.Min(Math.Min(n, RingSize), _written);
            var r = new List<string>((int)c);
            for (long i = _written - c; i < _written; i++)
            {
                r.Add(_ring[i % RingSize] ?? "");
            }

            return r;
        }
    }

    /// <summary>
    /// Copies the whole ring to ring.log when new lines exist. The file is written to a .tmp name
    /// and moved over ring.log, so a reader never sees half a file.
    /// </summary>
    public static void Flush()
    {
        if (Dir.Length == 0)
        {
            return;
        }

        long at;
        lock (_lock)
        {
            at = _written;
        }

        // No line added since the last successful flush, so the file on disk is already current.
        if (at == Interlocked.Read(ref _flushedAt))
        {
            return;
        }

        try
        {
            lock (_fileLock)
            {
                string tmp = RingPath + ".tmp";
                File.WriteAllLines(tmp, Tail(RingSize));
                File.Move(tmp, RingPath, true);
                // Recorded only after the move succeeds, so a failed flush is tried again on the
                // next tick. Lines added after _written was read are written too, and simply
                // written once more next time.
                Interlocked.Exchange(ref _flushedAt, at);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Goes through Console so TeeWriter also puts the message into the ring and live log.
    /// </summary>
    private static void Log(string m)
    {
        Console.WriteLine(m);
    }

    /// <summary>
    /// First eight hex characters of the module version id, which differs between builds of the
    /// assembly.
    /// </summary>
    public static string BuildId { get; } = typeof(AppLog).Assembly
        .ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);

    /// <summary>
    /// The whole body is in a try, so reporting never throws to the code that hit the exception.
    /// </summary>
    private static void Report(Exception ex, string source, int severity,
        string where = null)
    {
        try
        {
            // Both the original and its core are registered, so the same failure arriving wrapped
            // through one hook and bare through another is reported once. The lock keeps check and
            // add together across threads.
            Exception inner = Core(ex);
            lock (_reported)
            {
                object ignored;
                if (
                    _reported.TryGetValue(ex, out ignored)
                    || _reported.TryGetValue(inner, out ignored)
                )
                {
                    return;
                }

                _reported.AddOrUpdate(ex, true);
                _reported.AddOrUpdate(inner, true);
            }

            // Frames come from the core's text; the fingerprint uses its full type name, or the
            // short name when there is none.
            var frames = NormalizedFrames(inner.ToString()).ToList();
            string fp = Fingerprint(
                inner.GetType().FullName
                    ?? inner.GetType().Name,
                frames);
            // Newlines are flattened and the text cut to 200 characters for the console
            // summary only; the report keeps the full message.
            string msg = inner.Message.Replace('\n', ' ');
            Log(
                $"[AppLog] 例外を溜めた：重さ {severity}・指紋 {fp}・{inner.GetType().Name}: {(msg.Length > 200 ? msg.Substring(0, 200) + "…" : msg)}（{source}{(where == null ? "" : "・" + where)}）");
            // The report stores the original exception's full text as "stack", wrappers included,
            // while type and message come from the core.
            string path = WriteReport(severity, source, where, fp,
                inner.GetType().FullName ?? "",
                inner.Message, ex.ToString(), frames, Tail(TailLines), null);
            Interlocked.Increment(ref _reports);
            // Flushes so ring.log on disk also holds the lines that led up to this report.
            Flush();
            try
            {
                // The summary holds the first two frames plus up to four frames from the app's
                // root namespace; Distinct drops overlap, giving at most six.
                if (Reported != null)
                    Reported(new DiagReport(path, severity, source, where, fp,
                        inner.GetType().Name,
                        inner.Message,
                        frames.Take(2).Concat(
                            frames.Where(delegate(string f)
                            {
                                return f.StartsWith("NorroRia.",
                                    StringComparison.Ordinal);
                            })
                                .Take(4))
                            .Distinct().ToList()));
            }
            catch
            {
            }
        }
        catch (Exception inner)
        {
            // Last resort when building or writing the report failed; the nested try keeps even
            // this from throwing.
            try
            {
                Console.WriteLine(
                    "[AppLog] 例外を溜められなかった："
                    + inner.GetType().Name + ": " + inner.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds the JSON in memory and writes it via a .tmp name and a move. The name starts with the
    /// UTC time, then fingerprint, severity and six id characters, so ordinal name order is time
    /// order, which TrimOutbox relies on.
    /// </summary>
    private static string WriteReport(int severity, string source,
        string where, string fp, string type, string message,
        string stack, IReadOnlyList<string> frames,
        IReadOnlyList<string> tail, string previousRun)
    {
        DateTime now = DateTime.UtcNow;
        string id = Guid.NewGuid().ToString("N");
        string file = $"{now:yyyyMMdd_HHmmss_fff}_{fp}_s{severity}_{id.Substring(0, 6)}.json";
        string path = Path.Combine(OutboxDir, file);

        using (var ms = new MemoryStream())
        {
            using (
                var w = new Utf8JsonWriter(ms,
                    new JsonWriterOptions
                    {
                        Indented = true,
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    })
            )
            {
                w.WriteStartObject();
                w.WriteString("schema", "atoi-diag-1");
                w.WriteString("id", id);
                w.WriteString("time_utc", now.ToString("o"));
                w.WriteNumber("severity", severity);
                w.WriteString("source", source);
                if (where != null)
                    w.WriteString("where", where);

                w.WriteString("fingerprint", fp);
                w.WriteString("type", type);
                w.WriteString("message", message);
                w.WriteString("stack", stack);
                w.WriteStartArray("frames");
                // At most twenty frames are stored.
                foreach (var f in frames.Take(20))
                    w.WriteStringValue(f);

                w.WriteEndArray();
                w.WriteStartObject("app");
                // Each platform lookup goes through Safe, so a property that throws becomes an
                // empty string and does not stop the report.
                w.WriteString("version",
                    Safe(delegate
                    {
                        return AppInfo.Current.VersionString;
                    }));
                w.WriteString("build",
                    Safe(delegate { return AppInfo.Current.BuildString; }));
                w.WriteString("build_id", BuildId);
                w.WriteString("channel", Channel);
                w.WriteString("autorun",
                    Environment.GetEnvironmentVariable("ATOI_AUTORUN")
                    ?? "");
                w.WriteEndObject();
                w.WriteStartObject("device");
                w.WriteString("platform",
                    Safe(delegate
                    {
                        return DeviceInfo.Current.Platform.ToString();
                    }));
                w.WriteString("os_version",
                    Safe(delegate
                    {
                        return DeviceInfo.Current.VersionString;
                    }));
                w.WriteString("model",
                    Safe(delegate { return DeviceInfo.Current.Model; }));
                w.WriteString("manufacturer",
                    Safe(
                        delegate { return DeviceInfo.Current.Manufacturer; }));
                w.WriteString("idiom",
                    Safe(delegate { return DeviceInfo.Current.Idiom.ToString(); }));
                w.WriteEndObject();
                // Item1 is current and Item2 peak memory; a NaN value is left out of the object,
                // others are rounded to one decimal.
                var mem = ProcessMemory.Read();
                double curMb = mem.Item1;
                double peakMb = mem.Item2;
                w.WriteStartObject("memory");
                if (!double.IsNaN(curMb))
                    w.WriteNumber("current_mb", Math.Round(curMb, 1));

                if (!double.IsNaN(peakMb))
                    w.WriteNumber("peak_mb", Math.Round(peakMb, 1));

                w.WriteEndObject();
                w.WriteStartObject("context");
                // Keys are sorted ordinally so two reports with the same context list it in the
                // same order.
                foreach (var kv in _context.OrderBy(
                             delegate(KeyValuePair<string, string> k)
                             {
                                 return k.Key;
                             },
                             StringComparer.Ordinal)
                    )
                {
                    w.WriteString(kv.Key, kv.Value);
                }

                w.WriteEndObject();
                // Only set for previous-run reports, where it holds the raw marker JSON.
                if (previousRun != null)
                    w.WriteString("previous_run", previousRun);

                w.WriteStartArray("log_tail");
                foreach (var line in tail)
                    w.WriteStringValue(line);

                w.WriteEndArray();
                w.WriteEndObject();
            }

            lock (_fileLock)
            {
                // 書きかけを読まれないように、書いてから名前を変える
                File.WriteAllBytes(path + ".tmp", ms.ToArray());
                File.Move(path + ".tmp", path, true);
            }
        }

        // Runs after every report, keeping the outbox at MaxOutboxFiles.
        TrimOutbox();
        return path;
    }

    /// <summary>
    /// Example: with 305 reports, the first five in ordinal name order, which are the oldest, are
    /// deleted. Any error stops trimming quietly.
    /// </summary>
    private static void TrimOutbox()
    {
        try
        {
            var files =
                new DirectoryInfo(OutboxDir)
                    .GetFiles("*.json")
                    .OrderBy(delegate(FileInfo f)
                    {
                        return f.Name;
                    }, StringComparer.Ordinal)
                    .ToList();
            for (int i = 0; i < files.Count - MaxOutboxFiles; i++)
            {
                files[i].Delete();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both a null result and an exception become an empty string.
    /// </summary>
    private static string Safe(Func<string> f)
    {
        try
        {
            return f() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Unwraps at most eight layers: an AggregateException with exactly one inner, or a
    /// TargetInvocationException with an inner. An aggregate with several inners, or any other
    /// type, is returned as it is.
    /// </summary>
    private static Exception Core(Exception ex)
    {
        for (int d = 0; d < 8; d++)
        {
            var agg = ex as AggregateException;
            if (
                agg != null
                && agg.InnerExceptions != null
                && agg.InnerExceptions.Count == 1
            )
            {
                ex = agg.InnerExceptions[0];
                continue;
            }

            if (!(ex is TargetInvocationException))
            {
                break;
            }

            Exception inner = ex.InnerException;
            if (inner == null)
            {
                break;
            }

            ex = inner;
        }

        return ex;
    }

    /// <summary>
    /// Captures the method text between "at " and the first "(" on each line, which drops
    /// parameters and file and line information.
    /// </summary>
    private static readonly Regex FrameRx =
        new Regex(@"^\s*at\s+(?<m>[^\(]+?)\s*\(",
            RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Async state-machine names of the form +&lt;Load&gt;d__12.MoveNext become .Load.
    /// </summary>
    private static readonly Regex AsyncRx =
        new Regex(@"\+?<(?<n>[^>]+)>d__\d+(\.MoveNext)?",
            RegexOptions.Compiled);

    /// <summary>
    /// Lambda names of the form &lt;OnTap&gt;b__5_0 become OnTap.
    /// </summary>
    private static readonly Regex LambdaRx =
        new Regex(@"<(?<n>[^>]*)>[a-z]__\w+", RegexOptions.Compiled);

    /// <summary>
    /// Removes +&lt;&gt;c and +&lt;&gt;c__DisplayClass… pieces left after the lambda step.
    /// </summary>
    private static readonly Regex DisplayRx =
        new Regex(@"\+?<>c(__DisplayClass[\w]+)?",
            RegexOptions.Compiled);

    /// <summary>
    /// Removes generic arity markers such as `1 and any bracketed text.
    /// </summary>
    private static readonly Regex GenericRx =
        new Regex(@"`\d+|\[[^\]]*\]", RegexOptions.Compiled);

    /// <summary>
    /// Example: "at App.Home+&lt;&gt;c.&lt;OnTap&gt;b__5_0()" gives
    /// "App.Home+&lt;&gt;c.&lt;OnTap&gt;b__5_0", then LambdaRx gives "App.Home+&lt;&gt;c.OnTap" and
    /// DisplayRx gives "App.Home.OnTap".
    /// </summary>
    public static IEnumerable<string> NormalizedFrames(string stackText)
    {
        // Only text before the first end-of-inner-exception marker is read; since an exception's
        // text lists nested exceptions first, these are the frames of the most deeply nested one.
        int inner = stackText.IndexOf("--- End of inner exception",
            StringComparison.Ordinal);
        string head = inner > 0
            ? stackText.Substring(0, inner)
            : stackText;
        foreach (
            Match m in FrameRx.Matches(head)
        )
        {
            string s = m.Groups["m"].Value.Trim();
            s = AsyncRx.Replace(s,
                delegate(Match x)
                {
                    return "." + x.Groups["n"].Value;
                });
            s = LambdaRx.Replace(s,
                delegate(Match x)
                {
                    return x.Groups["n"].Value;
                });
            s = DisplayRx.Replace(s, "");
            s = GenericRx.Replace(s, "");
            // Nested-type '+' becomes '.', one doubled dot is collapsed, and dots at either end
            // are trimmed.
            s = s.Replace('+', '.').Replace("..", ".").Trim('.');
            if (s.EndsWith(".MoveNext", StringComparison.Ordinal))
            {
                string baked = s;
                int moveNextLength = ".MoveNext".Length;
                s = baked.Substring(0, baked.Length - moveNextLength);
            }

            // Frames that normalize to nothing are dropped.
            if (s.Length > 0)
                yield return s;
        }
    }

    /// <summary>
    /// Uses up to three distinct frames from the app's root namespace, leaving out this logger and
    /// TaskUtilities, so the hash points at the calling code. The string "type|f1|f2|f3" is hashed
    /// with SHA-256 and the first twelve hex characters are kept in lower case. Line numbers never
    /// reach the frames, so the same failure gets the same fingerprint across builds.
    /// </summary>
    public static string Fingerprint(string typeFullName,
        IReadOnlyList<string> frames)
    {
        var key = frames
            .Where(delegate(string f)
            {
                return f.StartsWith("NorroRia.", StringComparison.Ordinal)
                       && !f.StartsWith("NorroRia.Diagnostics.AppLog",
                           StringComparison.Ordinal)
                       && !f.StartsWith("NorroRia.Utilities.TaskUtilities",
                           StringComparison.Ordinal);
            })
            .Distinct()
            .Take(3)
            .ToList();
        // With no matching frame, the first three frames are used instead, which may also be none.
        if (key.Count == 0)
            key = frames.Take(3).ToList();

        string material = typeFullName + "|" + string.Join("|", key);
        byte[] hash =
            SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash).Substring(0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Rewrites the marker in place with process id, start time, state, page, build, autorun value
    /// and update time; failures are ignored.
    /// </summary>
    private static void WriteMarker()
    {
        if (Dir.Length == 0)
        {
            return;
        }

        try
        {
            string json = JsonSerializer.Serialize(new Dictionary<string,
                string>
            {
                ["pid"] = Environment.ProcessId.ToString(),
                ["started_utc"] = StartedUtc,
                ["state"] = _state,
                ["page"] = GetContext("page") ?? "",
                ["build_id"] = BuildId,
                ["autorun"] =
                    Environment.GetEnvironmentVariable("ATOI_AUTORUN") ?? "",
                ["updated_utc"] = DateTime.UtcNow.ToString("o"),
            });
            lock (_fileLock)
                File.WriteAllText(MarkerPath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Taken once when the class is initialized, so every marker of this run carries the same start
    /// time.
    /// </summary>
    private static readonly string StartedUtc = DateTime.UtcNow.ToString("o");
    /// <summary>
    /// Set only by CheckPreviousRun, when it reports the previous run as ending in the foreground.
    /// </summary>
    public static bool PreviousRunCrashed { get; private set; }

    /// <summary>
    /// No marker means the previous run exited through MarkCleanExit or there was none, so nothing
    /// is checked.
    /// </summary>
    private static void CheckPreviousRun(string marker, string ring)
    {
        if (marker == null)
        {
            return;
        }

        try
        {
            // A null result becomes an empty dictionary; a missing state then reads "?", which is
            // not "running", so no report is made. Malformed JSON throws and is logged below.
            var m = JsonSerializer.Deserialize<Dictionary<string, string>>(
                        marker) ?? new Dictionary<string, string>();
            string state = m.GetValueOrDefault("state", "?");
            string page = m.GetValueOrDefault("page", "");
            string autorun = m.GetValueOrDefault("autorun", "");
            // The last TailLines non-empty lines of the previous ring become the report's log
            // tail.
            var tail = (ring ?? "").Split('\n',
                    StringSplitOptions.RemoveEmptyEntries)
                .TakeLast(TailLines).ToList();
            try
            {
                // The previous ring is kept as ring_prev.log before this run's flushes overwrite
                // ring.log.
                if (ring != null)
                    File.WriteAllText(
                        Path.Combine(Dir, "ring_prev.log"), ring);
            }
            catch
            {
            }

            if (state != "running")
            {
                Log(
                    $"[AppLog] 前回は裏で止まった（{state}・頁 {page}）。OS が止めた見込み → 溜めない");
                return;
            }

            // A run started with any autorun value other than these three is not reported.
            if (
                autorun.Length > 0
                && autorun != "monkey"
                && autorun != "ex-test"
                && autorun != "crash-upload"
            )
            {
                Log(
                    $"[AppLog] 前回は自動確認 {autorun} のまま止まった（止める時に kill する）→ 溜めない");
                return;
            }

            PreviousRunCrashed = true;
            // Example: page "Home" gives the material "PreviousRunEnded|page:Home", because no
            // frame has the app prefix and the fallback takes the single entry; the same page
            // always gives the same fingerprint.
            string fp = Fingerprint("PreviousRunEnded", new[]
            {
                "page:" + page,
            });
            Log(
                $"[AppLog] 前回は前面のまま印が残っていた（C++ の中で落ちた・OS に止められた・強制終了の見込み）：頁 {page}・pid {m.GetValueOrDefault("pid")}・最後の書き込み {m.GetValueOrDefault("updated_utc")}・指紋 {fp}");
            string last = tail.Count > 0 ? tail[tail.Count - 1] : "";
            // Severity 3, the page as "where", an empty stack, no frames, and the raw marker as
            // previous_run.
            string path = WriteReport(3, "PreviousRunEnded", page, fp,
                "PreviousRunEnded",
                "前回の起動（" + m.GetValueOrDefault("started_utc")
                + "）が前面のまま終わり方の印を残さずに止まった。最後のログ："
                                  + last, "", Array.Empty<string>(), tail,
                marker);
            Interlocked.Increment(ref _reports);
            try
            {
                if (Reported != null)
                    Reported(new DiagReport(path, 3, "PreviousRunEnded",
                        page, fp, "PreviousRunEnded",
                        last, new List<string>()));
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            Log("[AppLog] 前回の印を読めない：" + ex.Message);
        }
    }

    /// <summary>
    /// "dev" when the autorun variable is set to a non-empty value, otherwise "user".
    /// </summary>
    public static string Channel
    {
        get
        {
            return Environment.GetEnvironmentVariable("ATOI_AUTORUN")
                       is { Length: > 0 }
                ? "dev"
                : "user";
        }
    }

    /// <summary>
    /// Version, build string, BuildId and channel for the startup line.
    /// </summary>
    private static string BuildText()
    {
        return
            $"{Safe(delegate { return AppInfo.Current.VersionString; })}({Safe(delegate { return AppInfo.Current.BuildString; })})・組み立て {BuildId}・{Channel}";
    }

    /// <summary>
    /// Every write goes to the inner writer unchanged first; text is held in _pending until a
    /// newline, then that line without a trailing carriage return is passed to Append.
    /// </summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly StringBuilder _pending = new StringBuilder();

        public TeeWriter(TextWriter inner)
        {
            _inner = inner;
        }

        public override Encoding Encoding
        {
            get
            {
                return _inner.Encoding;
            }
        }

        public override void Write(char value)
        {
            _inner.Write(value);
            // Locking _pending keeps writes from different threads from mixing inside the buffer.
            lock (_pending)
            {
                if (value == '\n')
                {
                    AppLog.Append(_pending.ToString().TrimEnd('\r'));
                    _pending.Clear();
                }
                else
                {
                    _pending.Append(value);
                }
            }
        }

        public override void Write(string value)
        {
            _inner.Write(value);
            if (value == null)
            {
                return;
            }

            lock (_pending)
            {
                int start = 0;
                int i;
                // Example: "a\nb\nc" appends "a" and "b" as lines and leaves "c" pending until the
                // next newline.
                while ((i = value.IndexOf('\n', start)) >= 0)
                {
                    _pending.Append(value, start, i - start);
                    AppLog.Append(_pending.ToString().TrimEnd('\r'));
                    _pending.Clear();
                    start = i + 1;
                }

                _pending.Append(value, start, value.Length - start);
            }
        }

        /// <summary>
        /// Char arrays are routed through Write(string) so line splitting happens in one place.
        /// </summary>
        public override void Write(char[] buffer, int index, int count)
        {
            Write(new string(buffer, index, count));
        }

        /// <summary>
        /// Pending text and the value are joined into one line; a null value adds nothing.
        /// </summary>
        public override void WriteLine(string value)
        {
            _inner.WriteLine(value);
            lock (_pending)
            {
                if (_pending.Length > 0)
                {
                    _pending.Append(value);
                    AppLog.Append(_pending.ToString());
                    _pending.Clear();
                }
                else
                {
                    AppLog.Append(value ?? "");
                }
            }
        }

        public override void WriteLine()
        {
            WriteLine((string)null);
        }

        /// <summary>
        /// Only the inner writer is flushed; a pending partial line stays out of the ring until its
        /// newline arrives.
        /// </summary>
        public override void Flush()
        {
            _inner.Flush();
        }
    }

    /// <summary>
    /// Receives Trace output; Write only buffers, and WriteLine completes the buffered line and
    /// appends it to the ring.
    /// </summary>
    private sealed class RingTraceListener : TraceListener
    {
        private readonly StringBuilder _pending = new StringBuilder();

        public override void Write(string message)
        {
            lock (_pending)
            {
                _pending.Append(message);
            }
        }

        public override void WriteLine(string message)
        {
            lock (_pending)
            {
                _pending.Append(message);
                AppLog.Append(_pending.ToString());
                _pending.Clear();
            }
        }
    }

    /// <summary>
    /// Registration failures are ignored so Install continues without trace capture.
    /// </summary>
    private static void InstallDebugCapture()
    {
        try
        {
            Trace.Listeners.Add(new RingTraceListener());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each thread has its own flag, so one thread inside the handler does not hide exceptions
    /// thrown on other threads.
    /// </summary>
    [ThreadStatic]
    private static bool _inFirstChance;
}
