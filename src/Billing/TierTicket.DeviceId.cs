/*
 * The device id a tier ticket is bound to: read from billing/device_id, or made once as 32
 * random hex digits and written there when the file is missing or unreadable. The value is kept
 * in memory after the first read.
 */
using System.Security.Cryptography;

namespace NorroRia.Billing;

public static partial class TierTicket
{
    /// <summary>この端末の個体名（札の device 欄と照らす）。</summary>
    public static string DeviceId
    {
        get
        {
            if (_device is { } d) return d;
            try
            {
                if (File.Exists(DevicePath))
                {
                    var s = File.ReadAllText(DevicePath).Trim();
                    if (s.Length == 32 && s.All(Uri.IsHexDigit)) return _device = s;
                }
            }
            catch (IOException) { }
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Directory.CreateDirectory(Dir);
            File.WriteAllText(DevicePath, id);
            return _device = id;
        }
    }
}
