/*
 * Checks once per process, right after the engine starts, that the native bridge speaks the ABI
 * version the managed side was written for, and says so in the console when it does not (an old
 * bridge library left beside a newer app answers some calls with NotImplemented).
 */
using System;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

internal static class RbfxBridgeFreshness
{
    private static int s_checked;

    /// <summary>ABI の版を 1 度だけ確かめる。結果は Note に残す。</summary>
    public static string Note { get; private set; } = "";

    public static void CheckOnce()
    {
        if (System.Threading.Interlocked.Exchange(ref s_checked, 1) != 0) return;
        var abi = RbfxBridge.GetAbiVersion();
        var want = (uint)RbfxAbiVersion.V1_1;
        Note = abi == want
            ? $"ブリッジの ABI {abi >> 16}.{abi & 0xffff}"
            : abi == 0
                ? "ブリッジの ABI を読めない（err=" + RbfxBridge.GetLastError() + "）"
                : $"ブリッジの ABI が違う：{abi >> 16}.{abi & 0xffff}（アプリは {want >> 16}.{want & 0xffff}）。古いライブラリが残っていないか確かめること";
        Console.WriteLine("[Rbfx] " + Note);
    }
}
