/*
 * The C entry points of the speech bridge library: each takes UTF-8 strings and returns a
 * UTF-8 string that the caller frees with atoi_speech_free; install progress is a plain double.
 * The exports are looked up by name in the library that Handle loads.
 */
using System.Runtime.InteropServices;

namespace NorroRia.Audio;

public static partial class SpeechLines
{
    private static nint Export(string name) => NativeLibrary.GetExport(Handle.Value, name);

    private static unsafe nint CallText(string name, string a)
    {
        var f = (delegate* unmanaged[Cdecl]<byte*, nint>)Export(name);
        var pa = Marshal.StringToCoTaskMemUTF8(a);
        try { return f((byte*)pa); }
        finally { Marshal.FreeCoTaskMem(pa); }
    }

    private static unsafe nint CallText2(string name, string a, string b)
    {
        var f = (delegate* unmanaged[Cdecl]<byte*, byte*, nint>)Export(name);
        var pa = Marshal.StringToCoTaskMemUTF8(a);
        var pb = Marshal.StringToCoTaskMemUTF8(b);
        try { return f((byte*)pa, (byte*)pb); }
        finally { Marshal.FreeCoTaskMem(pa); Marshal.FreeCoTaskMem(pb); }
    }

    private static unsafe void atoi_speech_free(nint p) =>
        ((delegate* unmanaged[Cdecl]<nint, void>)Export("atoi_speech_free"))(p);

    /// <summary>落としている資産の進み具合（0〜1、まだ無ければ負）。</summary>
    private static unsafe double atoi_speech_install_progress() =>
        ((delegate* unmanaged[Cdecl]<double>)Export("atoi_speech_install_progress"))();
}
