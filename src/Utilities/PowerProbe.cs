/*
 * Reads what the device has spent: the process's processor time, the battery's charge and, where
 * the system reports it, the battery's stored energy, each stamped with the seconds since the
 * process started. ReadAsync takes one reading; DescribeDelta tells what was spent between two
 * readings: the share of one core the process kept busy, the charge lost and the mean power drawn
 * from the battery. A value the device does not report is left out.
 */
using System.Diagnostics;
using System.Globalization;

namespace NorroRia.Utilities;

/// <summary>
/// 電力の読み。工程の CPU 時間、電池の残り、電池の蓄え（読めれば）。
/// </summary>
public static class PowerProbe
{
    /// <summary>ひとつの読み。Seconds は工程の起動からの秒、BatteryLevel は 0〜1、EnergyWh は電池の蓄え。</summary>
    public sealed record Reading(double Seconds, double CpuSeconds, double? BatteryLevel, double? EnergyWh);

    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    /// <summary>いまの読み。</summary>
    public static async Task<Reading> ReadAsync()
    {
        double cpu;
        using (var p = Process.GetCurrentProcess()) cpu = p.TotalProcessorTime.TotalSeconds;
        double? level = null;
        try
        {
            var l = Microsoft.Maui.Devices.Battery.Default.ChargeLevel;
            if (l >= 0) level = l;
        }
        catch (Exception) { } // 電池を読めない端末
        var (sysLevel, energy) = await ReadSystemBatteryAsync();
        return new Reading(s_clock.Elapsed.TotalSeconds, cpu, level ?? sysLevel, energy);
    }

    /// <summary>a から b までに使ったもの（CPU の占め・電池の減り・平均の電力）。</summary>
    public static string DescribeDelta(Reading a, Reading b)
    {
        var inv = CultureInfo.InvariantCulture;
        double s = b.Seconds - a.Seconds;
        var parts = new List<string> { string.Format(inv, "{0:0} 秒", s) };
        if (s > 0) parts.Add(string.Format(inv, "CPU {0:0.0}%（1 コアあたり）", (b.CpuSeconds - a.CpuSeconds) / s * 100));
        if (a.BatteryLevel is { } la && b.BatteryLevel is { } lb)
            parts.Add(string.Format(inv, "電池 {0:0.0}% → {1:0.0}%", la * 100, lb * 100));
        if (a.EnergyWh is { } ea && b.EnergyWh is { } eb && s > 0)
            parts.Add(string.Format(inv, "平均 {0:0.00}W（{1:0.000}Wh）", (ea - eb) * 3600 / s, ea - eb));
        return string.Join("・", parts);
    }

    // 系の電池の報告（/sys/class/power_supply/BAT*）：残りの割合と蓄え [Wh]
    private static async Task<(double? Level, double? EnergyWh)> ReadSystemBatteryAsync()
    {
        const string root = "/sys/class/power_supply";
        if (!Directory.Exists(root)) return (null, null);
        foreach (var dir in Directory.GetDirectories(root, "BAT*"))
        {
            double? level = await Number(Path.Combine(dir, "capacity")) is { } c ? c / 100 : null;
            // energy_now is in µWh; some batteries give charge_now (µAh) with voltage_now (µV) instead.
            double? energy = await Number(Path.Combine(dir, "energy_now")) is { } e ? e / 1e6
                : await Number(Path.Combine(dir, "charge_now")) is { } q && await Number(Path.Combine(dir, "voltage_now")) is { } v
                    ? q / 1e6 * (v / 1e6) : null;
            if (level != null || energy != null) return (level, energy);
        }
        return (null, null);

        static async Task<double?> Number(string file)
        {
            try
            {
                return File.Exists(file) && double.TryParse((await File.ReadAllTextAsync(file)).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var x) ? x : null;
            }
            catch (IOException) { return null; }
        }
    }
}
