/*
 * Reads the process's memory: the resident size now and its peak since start, the managed and
 * native shares, and the memory the system still has free. Activity names the phase the program
 * is in; each reading keeps the highest resident size seen under the current activity, which
 * Summary lists. StartSampling takes a reading on a timer and hands each line to a callback.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace NorroRia.Utilities;

/// <summary>
/// 工程のメモリを読む。いまの常駐量と起動からの最大、C# と C 側の内訳、端末の残り。
/// </summary>
public static class ProcessMemory
{
    private const double Mb = 1024d * 1024d;
    private static readonly object s_lock = new();
    private static readonly Dictionary<string, double> s_peakByActivity = [];
    private static double s_peak;
    private static Timer? s_sampler;

    /// <summary>いまの局面の名。読むたびに、この名の下の最大が更新される。</summary>
    public static string Activity { get; set; } = "";

    /// <summary>いまの常駐量と起動からの最大（MB）。</summary>
    public static (double MB, double PeakMb) Read()
    {
        using var p = Process.GetCurrentProcess();
        double cur = p.WorkingSet64 / Mb;
        lock (s_lock)
        {
            s_peak = Math.Max(s_peak, Math.Max(cur, p.PeakWorkingSet64 / Mb));
            var key = Activity;
            s_peakByActivity[key] = Math.Max(s_peakByActivity.GetValueOrDefault(key), cur);
            return (cur, s_peak);
        }
    }

    /// <summary>「いま X MB・最大 Y MB」に局面の名を添えた一行。</summary>
    public static string Describe()
    {
        var (cur, peak) = Read();
        var act = Activity;
        return string.Create(CultureInfo.InvariantCulture, $"いま {cur:0} MB・最大 {peak:0} MB") +
            (act.Length > 0 ? "（" + act + "）" : "");
    }

    /// <summary>常駐量を C# の管理ヒープとそれ以外に分けた一行。</summary>
    public static string Split()
    {
        var (cur, _) = Read();
        double managed = GC.GetTotalMemory(false) / Mb;
        return string.Create(CultureInfo.InvariantCulture,
            $"常駐 {cur:0} MB（C# {managed:0} MB・その他 {Math.Max(0, cur - managed):0} MB）");
    }

    /// <summary>局面ごとの最大と、起動からの最大。</summary>
    public static string Summary()
    {
        var (_, peak) = Read();
        lock (s_lock)
        {
            var parts = s_peakByActivity.Where(kv => kv.Key.Length > 0)
                .Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key} {kv.Value:0}"));
            return string.Create(CultureInfo.InvariantCulture, $"最大 {peak:0} MB") +
                (s_peakByActivity.Keys.Any(k => k.Length > 0) ? "（" + string.Join("・", parts) + "）" : "");
        }
    }

    /// <summary>端末が空けて渡せる残り（MB）。読めない時は NaN。</summary>
    public static double AvailableMb()
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (!line.StartsWith("MemAvailable:", StringComparison.Ordinal)) continue;
                var kb = line["MemAvailable:".Length..].Trim().Split(' ')[0];
                return double.Parse(kb, CultureInfo.InvariantCulture) / 1024d;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return double.NaN;
    }

    /// <summary>C 側のヒープの空きを系に返し、減った常駐量（MB）を返す。</summary>
    public static double RelieveMalloc()
    {
        double before = Read().MB;
        try { malloc_trim(0); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return Math.Max(0, before - Read().MB);
    }

    /// <summary>ms ごとに読み、Describe の一行を line に渡す。二度目は前の計時を止めて置き換える。</summary>
    public static void StartSampling(Action<string> line, int ms)
    {
        lock (s_lock)
        {
            s_sampler?.Dispose();
            s_sampler = new Timer(_ => line("[MemLog] " + Describe()), null, 0, ms);
        }
    }

    [DllImport("libc", EntryPoint = "malloc_trim")]
    private static extern int malloc_trim(nuint pad);
}
