/*
 * Locates a child window of one of the app's NSApplication windows through raw Objective-C
 * messages, sets its alpha to show or hide it, and reports its frame and alpha along with the
 * parent's frame and content bounds. Find rescans the window list on each call and stores the pair
 * in parent_ and child_. Every accessor except Child calls Find first, so its result follows the
 * current window list.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace NorroRia.Platforms.MacCatalyst;

/// <summary>アプリの窓にぶら下がる子の窓（3D の窓）を探し、見せ方を変える。</summary>
internal static class OverlayWindow
{
    const string Objc = "/usr/lib/libobjc.dylib";

    [DllImport(Objc, EntryPoint = "objc_getClass")] static extern nint objc_getClass(string name);
    [DllImport(Objc, EntryPoint = "sel_registerName")] static extern nint sel_registerName(string name);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern nint MsgP(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern nint MsgPU(nint r, nint s, nuint i);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern nuint MsgU(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern void MsgVD(nint r, nint s, double d);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern double MsgD(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern byte MsgB(nint r, nint s);
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public double X, Y, W, H;

        /// <summary>
        /// Invariant culture with one decimal, e.g. a rect at the origin with W 1280 and H 720
        /// gives "(0.0,0.0 1280.0×720.0)".
        /// </summary>
        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:0.0},{1:0.0} {2:0.0}×{3:0.0})", X, Y, W, H);
    }
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern Rect MsgR(nint r, nint s);

    static nint S(string n) => sel_registerName(n);

    static nint parent_;
    static nint child_;

    internal static bool Find()
    {
        // Both handles are cleared first, so after a failed search both are zero.
        parent_ = IntPtr.Zero;
        child_ = IntPtr.Zero;
        nint app = MsgP(objc_getClass("NSApplication"), S("sharedApplication"));
        if (app == IntPtr.Zero) return false;
        nint wins = MsgP(app, S("windows"));
        nuint n = wins == IntPtr.Zero ? 0 : MsgU(wins, S("count"));
        // The first app window with at least one child wins, and only its first child is taken.
        for (nuint i = 0; i < n; i++)
        {
            nint w = MsgPU(wins, S("objectAtIndex:"), i);
            nint child = MsgP(w, S("childWindows"));
            if (child != IntPtr.Zero && MsgU(child, S("count")) > 0)
            {
                parent_ = w;
                child_ = MsgPU(child, S("objectAtIndex:"), 0);
                return true;
            }
        }
        return false;
    }

    /// <summary>shown なら透明度 1、でなければ 0。窓が無ければ false。</summary>
    internal static bool SetShown(bool shown)
    {
        if (!Find()) return false;
        MsgVD(child_, S("setAlphaValue:"), shown ? 1.0 : 0.0);
        return true;
    }

    /// <summary>
    /// Returns the handle from the last Find without searching again, or zero if that search
    /// failed.
    /// </summary>
    internal static nint Child => child_;
    /// <summary>
    /// -1 marks a missing window, since a real window alpha lies between 0 and 1.
    /// </summary>
    internal static double Alpha => Find() ? MsgD(child_, S("alphaValue")) : -1;
    /// <summary>
    /// An all-zero rect when no child window exists.
    /// </summary>
    internal static Rect ChildFrame => Find() ? MsgR(child_, S("frame")) : default;
    internal static Rect ParentFrame => Find() ? MsgR(parent_, S("frame")) : default;
    internal static Rect ParentContentBounds
    {
        get
        {
            if (!Find()) return default;
            nint content = MsgP(parent_, S("contentView"));
            return content != IntPtr.Zero ? MsgR(content, S("bounds")) : default;
        }
    }

    internal static string Describe()
    {
        if (!Find()) return "3D の窓が見つからない";
        // The count covers all children of the parent, though only the first is described.
        nint kids = MsgP(parent_, S("childWindows"));
        nuint count = kids == IntPtr.Zero ? 0 : MsgU(kids, S("count"));
        return string.Format(CultureInfo.InvariantCulture,
            "3D の窓 {0}・見えている {1}・透明度 {2:0.00}・子の窓の数 {3}／アプリの窓 {4}・中身 {5}",
            ChildFrame, MsgB(child_, S("isVisible")) != 0 ? "はい" : "いいえ",
            MsgD(child_, S("alphaValue")), count, ParentFrame, ParentContentBounds);
    }
}
