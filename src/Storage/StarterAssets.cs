/*
 * Copies bundled sample content from packaged ZIP archives into the data folder: first the main
 * archive, then, only if that succeeds, the second samples archive. Each run is shared through a
 * cached task under one lock, and the cache is cleared on failure so a later call retries. A
 * marker file per archive records a fingerprint of what was installed, so a matching marker skips
 * opening the ZIP. Extraction classifies every entry, groups entries into units, and leaves older
 * files in place for any unit where some file was edited.
 */
using System.Diagnostics;
using System.IO.Compression;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

namespace NorroRia.Storage;

/// <summary>
/// 見本の演目と人物を、配布物から起動ごとに照らす（落ちているのを埋め、中身が違えば版を上げて挿げ替える）。
/// </summary>
public static class StarterAssets
{
    /// <summary>
    /// Part of the marker file name, so raising it leaves no matching marker and forces a fresh
    /// pass on next launch.
    /// </summary>
    private const int Version = 3;
    private const string ZipPath = "starter/starter_assets.zip";
    private static readonly object Gate = new();
    /// <summary>
    /// Holds the one shared install task; it is reset to null on failure so the next call starts
    /// over.
    /// </summary>
    private static Task? _running;

    private static string Marker => Path.Combine(AppStoragePaths.DataRoot, $".starter_v{Version}");

    /// <summary>見本の 2 本目（男性）の配布物。</summary>
    public const string SamplesZipPath = "starter/starter_samples.zip";

    // 見本の中身を変えたら版を上げる。
    private const int SamplesVersion = 1;
    private static Task? _samplesRunning;

    private static string SamplesMarker => Path.Combine(AppStoragePaths.DataRoot, $".starter_samples_v{SamplesVersion}");

    /// <summary>見本の 2 本目を照らし終えたか。</summary>
    public static bool SamplesDone => File.Exists(SamplesMarker);

    // 常に真
    public static bool SamplesAvailable => true;

    /// <summary>見本の演目と人物を、配布物から照らす。起動につき一度（失敗したら次の呼び出しでやり直す）。続けて見本の 2 本目も照らす。</summary>
    public static Task EnsureInstalledAsync(Action<string> log)
    {
        // The lock plus ??= means concurrent callers all get the same task instead of starting a
        // second extraction.
        lock (Gate) return _running ??= Task.Run(() => InstallAsync(log));
    }

    /// <summary>見本の 2 本目の男性を照らす。一度だけ（失敗したら次の呼び出しでやり直す）。</summary>
    public static Task EnsureSamplesInstalledAsync(Action<string> log)
    {
        if (!SamplesAvailable) return Task.CompletedTask;
        lock (Gate) return _samplesRunning ??= Task.Run(async () =>
        {
            // Only a failed run clears the cached task, so a successful result is reused for the
            // rest of the process.
            if (!await ExtractAsync(OpenSamplesAsync, SamplesZipPath, SamplesMarker, "見本の 2 本目（男性）", log)) lock (Gate) _samplesRunning = null;
        });
    }

    /// <summary>照らした版の中身が配布物と合っているか。</summary>
    public static Task<bool> UpToDateAsync() => MarkerCurrentAsync(Marker, ZipPath);

    /// <summary>
    /// Returns false when the marker is missing or cannot be read, and true when no current
    /// fingerprint is available.
    /// </summary>
    private static async Task<bool> MarkerCurrentAsync(string marker, string zipKey)
    {
        if (!File.Exists(marker)) return false;
        var now = await BundledCopies.NowFingerprintAsync(zipKey);
        if (now is null) return true;
        // Trimming tolerates trailing whitespace or a newline in the marker text.
        try { return (await File.ReadAllTextAsync(marker)).Trim() == now; }
        catch { return false; }
    }


    /// <summary>配布物の項目が属するまとまり（faces・makeup_settings・scenes の下は二段目まで、wig_ は _headlocal の前まで）。</summary>
    internal static string UnitOf(string entry)
    {
        // For example, "scenes/male_chorus/x/y.json" gives "scenes/male_chorus" and
        // "wig_a_headlocal.png" gives "wig_a"; "faces/a.png" has only two parts and stays its own
        // unit.
        var p = entry.Split('/');
        if (p.Length >= 3 && (p[0] == "faces" || p[0] == "makeup_settings" || p[0] == "scenes")) return p[0] + "/" + p[1];
        if (p.Length == 1 && entry.StartsWith("wig_", StringComparison.Ordinal))
        {
            var i = entry.IndexOf("_headlocal", StringComparison.Ordinal);
            if (i > 0) return entry[..i];
        }
        return entry;
    }

    private static async Task<Stream> OpenSamplesAsync() => await FileSystem.OpenAppPackageFileAsync(SamplesZipPath);

    private static async Task InstallAsync(Action<string> log)
    {
        // The second archive is only attempted after the main one succeeds.
        if (!await ExtractAsync(() => FileSystem.OpenAppPackageFileAsync(ZipPath), ZipPath, Marker, "見本の人物", log))
        {
            lock (Gate) _running = null;
            return;
        }
        await EnsureSamplesInstalledAsync(log);
    }

    // 見本の人物
    public static readonly IReadOnlySet<string> SampleActors = new HashSet<string>(StringComparer.Ordinal) { "sample_m1", "sample_m2", "sample_m3", "sample_m4" };
    // 見本の演目
    public static readonly IReadOnlySet<string> SampleScenes = new HashSet<string>(StringComparer.Ordinal) { "male_chorus" };
    // 見本の男性の顔
    public static readonly IReadOnlySet<string> SampleMaleFaces = new HashSet<string>(StringComparer.Ordinal)
        { "67a97643cfee4e16b9254c306b272924", "29c6cdbd21314dfd9bfadfcaaba42ca4", "2e40f79e8ec4427cae19b33e340da784", "7b6337b3d3b149bebb0c8971ff1513f4" };

    /// <summary>配布物を解いて照らす。手を入れたまとまりの前の版はそのまま残す。</summary>
    private static async Task<bool> ExtractAsync(Func<Task<Stream>> open, string zipKey, string marker, string what, Action<string> log, string? rootDir = null)
    {
        // 照らした版のままなら開かずに済ませる
        if (await MarkerCurrentAsync(marker, zipKey)) return true;
        // Captured before the marker is rewritten; it only chooses the wording of the log line.
        var markerExisted = File.Exists(marker);
        var sw = Stopwatch.StartNew();
        try
        {
            await using var source = await open();
            using var zip = new ZipArchive(source, ZipArchiveMode.Read);
            // The trailing separator stops a sibling folder whose name starts with the root's name
            // from passing the prefix check.
            var root = Path.GetFullPath(rootDir ?? AppStoragePaths.DataRoot) + Path.DirectorySeparatorChar;
            // まず全件の状態を見る
            var changed = new List<(ZipArchiveEntry E, string Out, BundledCopies.State S)>();
            // All entries are checked before anything is written, so an entry that escapes the
            // root aborts the run with no files copied.
            foreach (var e in zip.Entries)
            {
                // An empty Name marks a directory entry, which has nothing to copy.
                if (string.IsNullOrEmpty(e.Name)) continue;
                var outPath = Path.GetFullPath(Path.Combine(root, e.FullName));
                if (!outPath.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("ZIP の外を指す：" + e.FullName);
                var st = File.Exists(outPath) ? await BundledCopies.StateAsync(BundledCopies.StarterKey(e.FullName), outPath) : BundledCopies.State.Missing;
                changed.Add((e, outPath, st));
            }
            // 手を入れたまとまり
            var old = changed.Where(x => x.S == BundledCopies.State.Changed).Select(x => UnitOf(x.E.FullName)).ToHashSet(StringComparer.Ordinal);
            int cp = 0, rw = 0, same = 0, kept = 0; var oldKept = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (e, outPath, s) in changed)
            {
                // Missing files are always written, even inside edited units; an older file is
                // replaced only if its unit has no edited file.
                if (s == BundledCopies.State.Missing || (s == BundledCopies.State.Old && !old.Contains(UnitOf(e.FullName))))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                    // 途中で落ちても壊れたファイルを残さないよう、別名に書いてから入れ替える
                    var tmp = AtomicFile.TempPath(outPath, ".part");
                    // The inner block closes both streams before the temporary file is moved into
                    // place.
                    await using (var src = e.Open()) { await using var dst = File.Create(tmp); await src.CopyToAsync(dst); }
                    AtomicFile.Commit(tmp, outPath);
                    if (s == BundledCopies.State.Old) rw++; else cp++;
                }
                else if (s == BundledCopies.State.Old)
                {
                    same++; kept++; oldKept.Add(UnitOf(e.FullName));  // 手を入れたまとまりは前の版のままにしておく
                }
                else same++;
            }
            // Without a fingerprint a UTC timestamp is stored; MarkerCurrentAsync then treats the
            // marker as current while the fingerprint stays unavailable.
            await File.WriteAllTextAsync(marker, await BundledCopies.NowFingerprintAsync(zipKey) ?? DateTime.UtcNow.ToString("O"));
            log($"[Starter] {what}を{(markerExisted ? "照らした（版を上げた後）" : "展開した")}：写した {cp}・前の版を入れ替えた {rw}・既にあった {same}" +
                (kept > 0 ? $"（うち前の版のまま残した {kept}＝手を入れたまとまり {string.Join("・", oldKept.OrderBy(x => x, StringComparer.Ordinal))}）" : "") + $"・{sw.ElapsedMilliseconds}ms");
            // Only ever set to true here; nothing resets it during the process.
            if (rw > 0) ReplacedAny = true;
            return true;
        }
        catch (Exception ex)
        {
            // No marker is written on this path, so the next call repeats the whole extraction.
            log($"[Starter] NG {what}を展開できなかった：{ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>前の版のファイルを 1 つ以上入れ替えたか。</summary>
    public static bool ReplacedAny { get; private set; }

    /// <summary>照らし終えたか。</summary>
    public static bool Done => File.Exists(Marker);
}
