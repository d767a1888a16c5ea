/*
 * A single app-wide native event monitor sees mouse and key events, and Trampoline, the native
 * callback, passes each one to Handle, which returns it to continue delivery or returns zero to
 * swallow it. Escape is checked first whenever PresenterInput.EscActive is set. Taps and slide
 * keys are handled only while PresenterInput.Active is set, and only for events on the child
 * window that OverlayWindow.Find locates. A tap is built from a left-button down/up pair kept in
 * _down, and keys go through KeyOf and PresenterInput.FromKey before a command is raised.
 */
using System.Runtime.InteropServices;
using NorroRia.Media;
using ObjCRuntime;

namespace NorroRia.Platforms.MacCatalyst;

/// <summary>投影画面の上の、クリック・キー・方向キー・スペース・Esc。本文 14.4。
/// 全体に1つ立てる監視。キーの窓のサブクラスを立てない──拡張キーで Cocoa の内部の印と食い違って落ちるため。</summary>
internal static class MacPresenterMonitor
{
    const string Objc = "/usr/lib/libobjc.dylib";
    const ulong MaskLeftDown = 1UL << 1, MaskLeftUp = 1UL << 2, MaskKeyDown = 1UL << 10, MaskKeyUp = 1UL << 11;
    const nuint TypeLeftDown = 1, TypeLeftUp = 2, TypeKeyDown = 10, TypeKeyUp = 11;
    const ushort KeyEscape = 53;

    [DllImport(Objc, EntryPoint = "objc_getClass")] static extern nint objc_getClass(string name);
    [DllImport(Objc, EntryPoint = "sel_registerName")] static extern nint sel_registerName(string name);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern nint MsgP(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern nuint MsgU(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern ushort MsgUS(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern byte MsgB(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern double MsgD(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern Point MsgPt(nint r, nint s);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] static extern unsafe nint MsgMonitor(nint r, nint s, ulong mask, BlockLiteral* block);

    [StructLayout(LayoutKind.Sequential)] struct Point { public double X, Y; }

    static nint _monitor;
    /// <summary>
    /// Timestamp and window-local location of the last left-button down on the child window; every
    /// left-button up clears it.
    /// </summary>
    static (double At, Point P)? _down;

    static nint S(string n) => sel_registerName(n);

    /// <summary>
    /// Installs the monitor once, for left-button and key downs and ups of the whole app. Where the
    /// Objective-C runtime is missing it only says so, and presenter keys come through the app
    /// delegate's key commands alone.
    /// </summary>
    internal static unsafe void Install()
    {
        if (_monitor != IntPtr.Zero) return;
        try
        {
            using var block = new BlockLiteral((delegate* unmanaged<nint, nint, nint>)&Trampoline, null, typeof(MacPresenterMonitor), nameof(Trampoline));
            _monitor = MsgMonitor(objc_getClass("NSEvent"), S("addLocalMonitorForEventsMatchingMask:handler:"),
                MaskLeftDown | MaskLeftUp | MaskKeyDown | MaskKeyUp, &block);
            Console.WriteLine($"[Presenter] 監視を立てた（{(_monitor != IntPtr.Zero ? "OK" : "NG")}）");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Console.WriteLine($"[Presenter] 監視を立てられない：{ex.GetType().Name}");
        }
    }

    [UnmanagedCallersOnly]
    static nint Trampoline(nint block, nint ev)
    {
        // Any exception leaves the event untouched, so nothing thrown in managed code escapes into
        // the native caller.
        try { return Handle(ev); }
        catch { return ev; }
    }

    static nint Handle(nint ev)
    {
        if (ev == IntPtr.Zero) return ev;

        // Esc
        if (PresenterInput.EscActive)
        {
            // Escape is checked before the Active and window checks, so it is caught on any
            // window, and both its key down and key up are swallowed.
            nuint t = MsgU(ev, S("type"));
            if ((int)t == (int)TypeKeyDown || (int)t == (int)TypeKeyUp)
                if (MsgUS(ev, S("keyCode")) == KeyEscape)
                {
                    PresenterInput.RaiseEsc((int)t == (int)TypeKeyDown);
                    return IntPtr.Zero;  // 飲む
                }
        }

        if (!PresenterInput.Active) return ev;

        IntPtr win = MsgP(ev, S("window"));
        IntPtr child = OverlayWindow.Find() ? OverlayWindow.Child : IntPtr.Zero;
        // Events on other windows, or with no child window present, pass through unchanged.
        if (win == IntPtr.Zero || win != child) return ev;

        nuint type = MsgU(ev, S("type"));
        if (type == TypeLeftDown)
        {
            _down = (MsgD(ev, S("timestamp")), MsgPt(ev, S("locationInWindow")));
            return ev;
        }
        if (type == TypeLeftUp)
        {
            if (_down is (double t, Point p))
            {
                double gap = MsgD(ev, S("timestamp")) - t;
                Point now = MsgPt(ev, S("locationInWindow"));
                // Example: a down at (100,100) at 5.00 s and an up at (104,103) at 5.20 s give a
                // gap of 0.20 and a distance of 4+3=7, so Next is raised; a press longer than 0.30
                // s or a move of more than 10 points raises nothing.
                if (gap <= 0.30 && Math.Abs(now.X - p.X) + Math.Abs(now.Y - p.Y) <= 10)
                    PresenterInput.Raise(PresenterInput.Command.Next, "tap");
            }
            _down = null;
            return ev;
        }
        if (type == TypeKeyDown)
        {
            var c = PresenterInput.FromKey(KeyOf(MsgUS(ev, S("keyCode"))));
            if (c is null) return ev;
            // Auto-repeats are swallowed without raising, so holding a key moves only one step;
            // unmapped keys have already passed through above.
            if (MsgB(ev, S("isARepeat")) == 0) PresenterInput.Raise(c.Value, "key");
            return IntPtr.Zero;  // 飲む
        }
        return ev;
    }

    /// <summary>Carbon の番号を、共通のキー。</summary>
    static PresenterInput.Key KeyOf(ushort code) => code switch
    {
        124 => PresenterInput.Key.Right,
        125 => PresenterInput.Key.Down,
        121 => PresenterInput.Key.PageDown,
        49 => PresenterInput.Key.Space,
        36 or 76 => PresenterInput.Key.Return,
        123 => PresenterInput.Key.Left,
        126 => PresenterInput.Key.Up,
        116 => PresenterInput.Key.PageUp,
        51 => PresenterInput.Key.Backspace,
        _ => PresenterInput.Key.Other,
    };
}
