/*
 * Stands in for the iOS / Mac Catalyst host itself, the part UIApplication.Main does: a main
 * thread with a dispatcher queue (MAUI's Dispatcher, MainThread and the thread's
 * SynchronizationContext all post to it), the app delegate's launch, one headless window per
 * IApplication.CreateWindow with a UIWindow of the window's size (1280×800 unless the app sets
 * one, screen scale 2), headless handlers whose PlatformView is a UIView for every view of the
 * shown page, a layout pass that sizes those views (graphics views draw their drawables when shown
 * or invalidated), pages unloaded when they leave the window and
 * loaded when they come back, and the window lifecycle. The loop ends when
 * the last window closes, when the app quits, or on Ctrl+C or a "quit" line on standard input
 * (then Deactivated, Stopped, Destroying and WillTerminate). Other input lines: "stop" and
 * "resume" send the app to the background and back, "open URL" opens a link in the scene, and
 * "key NAME" (right, left, up, down, pageup, pagedown, space, return, backspace) presses a key:
 * the app delegate's key command for it calls its exported selector; "tap ID", "tap ID X,Y",
 * "drag ID X1,Y1 X2,Y2" and "set ID VALUE" touch the control of that automation id or shown
 * text on the page a person sees (see
 * HostGestures.cs; an ID with spaces may stand in double quotes); "answer TEXT" queues the answer
 * for the next dialog (see HostDialogs.cs). A scroll view's scroll request moves its offset at once
 * and completes, as UIKit's scroll view does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using UIKit;

namespace Microsoft.Maui;

public static class AppleHost
{
    public const double DefaultWidth = 1280, DefaultHeight = 800;

    static MainLoop? _loop;
    static readonly List<HostWindow> Windows = new();
    static IUIApplicationDelegate? _delegate;
    static MauiUISceneDelegate? _scene;
    static readonly UIWindowScene Scene = new();
    static bool _terminated;

    /// <summary>The running main loop (null outside UIApplication.Main).</summary>
    public static MainLoop? Loop => _loop;

    /// <summary>The windows open now, with their MAUI windows.</summary>
    public static IReadOnlyList<IWindow> OpenWindows { get { lock (Windows) return Windows.Select(w => w.Window).ToArray(); } }

    /// <summary>Runs the app to its end on the calling thread, which becomes the main thread.</summary>
    public static void Run(string[] args, Type delegateType)
    {
        var loop = new MainLoop();
        _loop = loop;
        _terminated = false;
        lock (Windows) Windows.Clear();
        var previousContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(loop.Context);
        DispatcherProvider.SetCurrent(new MainLoopDispatcherProvider(loop));
        AppleFolders.AppName = delegateType.Assembly.GetName().Name ?? AppleFolders.AppName;
        AppleEssentials.Install(loop);
        AppleNative.Install();
        HostServices.ForgetAnswers();

        // The first Ctrl+C ends the app in order on the main thread; a second one, while the main
        // thread is still busy, ends the process at once.
        var cancelled = false;
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            if (cancelled) return;
            cancelled = true;
            e.Cancel = true;
            loop.Post(Terminate);
        };
        Console.CancelKeyPress += onCancel;
        StartInputReader(loop);
        try
        {
            loop.Post(() => Launch(args, delegateType));
            loop.Run();
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            SynchronizationContext.SetSynchronizationContext(previousContext);
            _loop = null;
            _scene = null;
            _delegate = null;
        }
    }

    static void Launch(string[] args, Type delegateType)
    {
        var app = UIApplication.SharedApplication;
        var del = (IUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
        _delegate = del;
        app.Delegate = del;
        del.FinishedLaunching(app, new NSDictionary());

        // The scene delegate (the Info.plist names the class registered as "SceneDelegate") gets the
        // links the program was started with.
        var sceneType = delegateType.Assembly.GetTypes().FirstOrDefault(t =>
            !t.IsAbstract && typeof(MauiUISceneDelegate).IsAssignableFrom(t)
            && t.GetCustomAttribute<RegisterAttribute>()?.Name == "SceneDelegate");
        _scene = sceneType is null ? new MauiUISceneDelegate() : (MauiUISceneDelegate)Activator.CreateInstance(sceneType)!;
        var links = args.Where(IsLink).Select(a => new UIOpenUrlContext(new NSUrl(a))).ToArray();
        _scene.WillConnect(Scene, Scene.Session,
            new UISceneConnectionOptions(new NSSet<UIOpenUrlContext>(links), new NSSet<NSUserActivity>()));
    }

    static bool IsLink(string a) => Uri.TryCreate(a, UriKind.Absolute, out var u) && !u.IsFile;

    /// <summary>Reads commands from standard input on a background thread ("quit", "stop", "resume", "key NAME", "open URL", "tap ID", "tap ID X,Y", "drag ID X1,Y1 X2,Y2", "set ID VALUE", "answer TEXT").</summary>
    static void StartInputReader(MainLoop loop)
    {
        var reader = new Thread(() =>
        {
            try
            {
                string? line;
                while (!loop.Stopped && (line = Console.In.ReadLine()) != null)
                {
                    var cmd = line.Trim();
                    if (cmd == "quit") { loop.Post(Terminate); return; }
                    if (cmd == "stop") loop.Post(() => ForEachWindow(w => { w.Deactivated(); w.Stopped(); }));
                    else if (cmd == "resume") loop.Post(() => ForEachWindow(w => { w.Resumed(); w.Activated(); }));
                    else if (cmd.StartsWith("key ", StringComparison.Ordinal) && KeyInputs.TryGetValue(cmd[4..].Trim(), out var input))
                        loop.Post(() => PressKey(input));
                    else if (cmd.StartsWith("tap ", StringComparison.Ordinal))
                    {
                        var rest = cmd[4..].Trim();
                        var space = rest.LastIndexOf(' ');
                        if (space > 0 && TryPoint(rest[(space + 1)..], out var at))
                        {
                            var on = Unquote(rest[..space].Trim());
                            loop.Post(() => ForEachHost(h => HostGestures.TapPoint(h.ShownPage(), on, at)));
                            continue;
                        }
                        var id = Unquote(rest);
                        loop.Post(() => ForEachHost(h => HostGestures.Tap(h.ShownPage(), id)));
                    }
                    else if (cmd.StartsWith("drag ", StringComparison.Ordinal))
                    {
                        var parts = cmd[5..].Trim().Split(' ');
                        if (parts.Length >= 3 && TryPoint(parts[^2], out var from) && TryPoint(parts[^1], out var to))
                        {
                            var on = Unquote(string.Join(' ', parts[..^2]).Trim());
                            loop.Post(() => ForEachHost(h => HostGestures.Drag(h.ShownPage(), on, from, to)));
                        }
                    }
                    else if (cmd.StartsWith("set ", StringComparison.Ordinal))
                    {
                        var rest = cmd[4..].Trim();
                        var end = rest.StartsWith('"') ? rest.IndexOf('"', 1) + 1 : rest.IndexOf(' ');
                        if (end <= 0) end = rest.Length;
                        var (id, value) = (Unquote(rest[..end]), rest[end..].Trim());
                        loop.Post(() => ForEachHost(h => HostGestures.Set(h.ShownPage(), id, value)));
                    }
                    else if (cmd == "answer" || cmd.StartsWith("answer ", StringComparison.Ordinal))
                    {
                        var text = cmd[6..].Trim();
                        loop.Post(() => HostServices.QueueAnswer(text));
                    }
                    else if (cmd.StartsWith("open ", StringComparison.Ordinal) && IsLink(cmd[5..].Trim()))
                    {
                        var url = cmd[5..].Trim();
                        loop.Post(() => _scene?.OpenUrlContexts(Scene, new NSSet<UIOpenUrlContext>(new UIOpenUrlContext(new NSUrl(url)))));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        })
        { IsBackground = true, Name = "host input" };
        reader.Start();
    }

    /// <summary>"X,Y": a point in a view's own coordinates.</summary>
    static bool TryPoint(string s, out Point at)
    {
        var xy = s.Split(',');
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        at = default;
        if (xy.Length != 2 || !double.TryParse(xy[0], inv, out var x) || !double.TryParse(xy[1], inv, out var y)) return false;
        at = new Point(x, y);
        return true;
    }

    static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    static void ForEachHost(Action<HostWindow> act)
    {
        HostWindow[] all;
        lock (Windows) all = Windows.ToArray();
        foreach (var h in all) act(h);
    }

    static readonly Dictionary<string, string> KeyInputs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["right"] = "UIKeyInputRightArrow", ["left"] = "UIKeyInputLeftArrow", ["up"] = "UIKeyInputUpArrow",
        ["down"] = "UIKeyInputDownArrow", ["pageup"] = "UIKeyInputPageUp", ["pagedown"] = "UIKeyInputPageDown",
        ["space"] = " ", ["return"] = "\r", ["backspace"] = "\b",
    };

    /// <summary>Sends a key to the app delegate: its key command for that input calls the method exported under the command's selector.</summary>
    public static bool PressKey(string input)
    {
        if (_delegate is not UIResponder responder) return false;
        var command = responder.KeyCommands.FirstOrDefault(k => k.Input.ToString() == input && k.ModifierFlags == 0);
        if (command is null) return false;
        var method = responder.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == command.Action.Name);
        if (method is null) return false;
        method.Invoke(responder, method.GetParameters().Length == 1 ? new object[] { command } : null);
        return true;
    }

    static void ForEachWindow(Action<IWindow> act)
    {
        foreach (var w in OpenWindows) act(w);
    }

    /// <summary>Ends the app: every window deactivates, stops and is destroyed, then the delegate's WillTerminate.</summary>
    public static void Terminate()
    {
        if (_terminated) return;
        _terminated = true;
        foreach (var w in OpenWindows)
        {
            w.Deactivated();
            w.Stopped();
            CloseWindow(w, false);
        }
        try { _delegate?.WillTerminate(UIApplication.SharedApplication); }
        finally { _loop?.Stop(); }
    }

    internal static void AttachApplication(IApplication application, IMauiContext context)
    {
        var handler = new HeadlessApplicationHandler();
        handler.SetMauiContext(context);
        application.Handler = handler;
    }

    /// <summary>Opens a window through the app: a headless handler, its page shown, Created and Activated raised.</summary>
    public static UIWindow OpenWindow(IApplication application, IMauiContext context, IPersistedState? state = null)
    {
        var window = application.CreateWindow(new ActivationState(context, state ?? new PersistedState()));
        var width = window.Width > 0 ? window.Width : DefaultWidth;
        var height = window.Height > 0 ? window.Height : DefaultHeight;
        var host = new HostWindow(window, new UIWindow(new CGRect(0, 0, width, height)) { Screen = UIScreen.MainScreen }, context);
        lock (Windows) Windows.Add(host);
        Scene.WindowList.Add(host.UIWindow);
        var handler = new HeadlessWindowHandler(host);
        handler.SetMauiContext(context);
        window.Handler = handler;
        window.FrameChanged(new Rect(0, 0, width, height));
        host.UIWindow.MakeKeyAndVisible();
        window.Created();
        window.Activated();
        host.Refresh();
        return host.UIWindow;
    }

    internal static void CloseWindow(IWindow window, bool endWhenLast = true)
    {
        HostWindow? host;
        lock (Windows) host = Windows.FirstOrDefault(w => ReferenceEquals(w.Window, window));
        if (host is null) return;
        window.Destroying();
        lock (Windows) Windows.Remove(host);
        Scene.WindowList.Remove(host.UIWindow);
        host.Close();
        bool none;
        lock (Windows) none = Windows.Count == 0;
        if (endWhenLast && none)
        {
            _terminated = true;
            try { _delegate?.WillTerminate(UIApplication.SharedApplication); }
            finally { _loop?.Stop(); }
        }
    }

    internal static HostWindow? Find(IWindow window)
    {
        lock (Windows) return Windows.FirstOrDefault(w => ReferenceEquals(w.Window, window));
    }

    /// <summary>
    /// One open window: keeps the shown page's views handled and laid out. Every change of the
    /// page tree or a navigation asks for a refresh, run once on the next turn of the loop.
    /// </summary>
    internal sealed class HostWindow
    {
        public readonly IWindow Window;
        public readonly UIWindow UIWindow;
        public readonly IMauiContext Context;
        Page? _shown, _under;
        bool _refreshQueued;
        bool _closed;

        public HostWindow(IWindow window, UIWindow uiWindow, IMauiContext context)
        {
            Window = window;
            UIWindow = uiWindow;
            Context = context;
            if (window is Element e)
            {
                e.DescendantAdded += (_, _) => RequestRefresh();
                e.DescendantRemoved += (_, _) => RequestRefresh();
            }
            if (window is Controls.Window w)
            {
                w.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(Controls.Window.Page)) RequestRefresh(); };
                w.ModalPushed += (_, _) => RequestRefresh();
                w.ModalPopped += (_, _) => RequestRefresh();
                w.SizeChanged += (_, _) =>
                {
                    UIWindow.Frame = new CGRect(0, 0, w.Width > 0 ? w.Width : DefaultWidth, w.Height > 0 ? w.Height : DefaultHeight);
                    RequestRefresh();
                };
            }
        }

        public void RequestRefresh()
        {
            if (_refreshQueued || _closed) return;
            _refreshQueued = true;
            var loop = AppleHost._loop;
            if (loop is null) { Refresh(); return; }
            loop.Post(Refresh);
        }

        public void Close()
        {
            _closed = true;
            if (_shown != null) ((IPageController)_shown).SendDisappearing();
            SetLoaded(_under, false);
            _shown = _under = null;
            foreach (var v in UIWindow.Subviews) v.RemoveFromSuperview();
        }

        /// <summary>Raises Loaded or Unloaded on the page and its views, as their platform views join or leave the window.</summary>
        static void SetLoaded(Page? page, bool loaded)
        {
            if (page is null) return;
            var send = typeof(VisualElement).GetMethod(loaded ? "SendLoaded" : "SendUnloaded", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(bool) });
            foreach (var e in page.GetVisualTreeDescendants().OfType<VisualElement>().Prepend(page).ToList())
                send?.Invoke(e, new object[] { false });
        }

        /// <summary>
        /// The page a person would see: the top modal page, else the current page of the window's
        /// page. The containers on the way (Shell, navigation, tabbed and flyout pages) are given
        /// handlers too, as the platform's renderers of those containers stand there.
        /// </summary>
        internal Page? ShownPage(bool modal = true)
        {
            if (Window is not Controls.Window w) return null;
            var page = (modal ? w.Navigation.ModalStack.LastOrDefault() : null) ?? w.Page;
            for (int guard = 0; page != null && guard < 16; guard++)
            {
                if (page is Shell or FlyoutPage or IPageContainer<Page> && page.Handler is null)
                    page.Handler = (IViewHandler)CreateHandler(page);
                Page? inner = page switch
                {
                    Shell shell => ShellPage(shell),
                    FlyoutPage f => f.Detail,
                    IPageContainer<Page> c => c.CurrentPage,
                    _ => null,
                };
                if (inner is null || ReferenceEquals(inner, page)) break;
                page = inner;
            }
            return page;
        }

        /// <summary>The Shell's current page; its content is made here, as the platform's section renderer does.</summary>
        static Page? ShellPage(Shell shell)
        {
            if (shell.CurrentPage is { } p) return p;
            var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
            return content is null ? null : ((IShellContentController)content).GetOrCreateContent();
        }

        readonly HashSet<Shell> _shells = new();

        public void Refresh()
        {
            _refreshQueued = false;
            if (_closed) return;
            // A Shell switching its item or section makes no page of its own: its navigation asks for the refresh.
            if (Window is Controls.Window { Page: Shell shell } && _shells.Add(shell))
            {
                shell.Navigated += (_, _) => RequestRefresh();
                shell.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(Shell.CurrentItem)) RequestRefresh(); };
            }
            var page = ShownPage();
            if (!ReferenceEquals(page, _shown))
            {
                foreach (var v in UIWindow.Subviews) v.RemoveFromSuperview();
                var old = _shown;
                _shown = page;
                if (old != null) ((IPageController)old).SendDisappearing();
            }
            // As on the device, a page that leaves the window (not one a modal covers) is unloaded,
            // and loaded again when it comes back.
            var under = ShownPage(modal: false);
            if (under != null && Window is Controls.Window { Page: { } root0 } win && (win.Navigation.ModalStack.Contains(under) || root0.Navigation.ModalStack.Contains(under)))
                under = _under;
            if (!ReferenceEquals(under, _under))
            {
                SetLoaded(_under, false);
                SetLoaded(under, true);
                _under = under;
            }
            if (page is null) return;
            var root = Attach(page, UIWindow);
            var bounds = UIWindow.Bounds;
            var rect = new Rect(0, 0, (double)bounds.Width, (double)bounds.Height);
            ((IView)page).Measure(rect.Width, rect.Height);
            ((IView)page).Arrange(rect);
            SyncFrames(page);
            if (root != null) root.Frame = new CGRect(0, 0, rect.Width, rect.Height);
            ((IPageController)page).SendAppearing();
        }

        /// <summary>Gives the element and its visual descendants handlers and places their UIViews under parent.</summary>
        UIView? Attach(IVisualTreeElement element, UIView parent)
        {
            UIView? own = null;
            if (element is IView view and not IWindow)
            {
                if (view.Handler is null) view.Handler = (IViewHandler)CreateHandler(view);
                own = view.Handler?.PlatformView as UIView;
                if (own != null && !ReferenceEquals(own.Superview, parent)) parent.AddSubview(own);
            }
            foreach (var child in element.GetVisualChildren())
                Attach(child, own ?? parent);
            return own;
        }

        IElementHandler CreateHandler(IView view)
        {
            // A handler the app registered keeps its place when its platform view is a UIView.
            var type = Context.Handlers.GetHandlerType(view.GetType());
            if (type != null && PlatformViewType(type) is { } pv && typeof(UIView).IsAssignableFrom(pv))
            {
                var registered = Context.Handlers.GetHandler(view.GetType())!;
                registered.SetMauiContext(Context);
                return registered;
            }
            var handler = new HeadlessViewHandler(this);
            handler.SetMauiContext(Context);
            return handler;
        }

        static Type? PlatformViewType(Type handlerType)
        {
            for (var t = handlerType; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ViewHandler<,>))
                    return t.GetGenericArguments()[1];
            return null;
        }

        /// <summary>Copies each view's arranged frame (relative to its parent) onto its UIView.</summary>
        static void SyncFrames(IVisualTreeElement element)
        {
            if (element is IView v && v.Handler?.PlatformView is UIView u)
            {
                var f = v.Frame;
                bool moved = u.Frame.Width != f.Width || u.Frame.Height != f.Height;
                if (f.Width >= 0 && f.Height >= 0)
                    u.Frame = new CGRect(f.X, f.Y, f.Width, f.Height);
                if (moved && v is IGraphicsView g) HeadlessViewHandler.Draw(g);
            }
            foreach (var child in element.GetVisualChildren()) SyncFrames(child);
        }
    }

    /// <summary>A view's handler without a platform toolkit: its PlatformView is a plain UIKit view of the matching kind.</summary>
    internal sealed class HeadlessViewHandler : ViewHandler<IView, UIView>, IPlatformViewHandler
    {
        readonly HostWindow _host;

        /// <summary>Draws a graphics view's drawable at its size, as the platform does when it shows or invalidates it; the picture is not kept.</summary>
        internal static void Draw(IGraphicsView g)
        {
            var f = g.Frame;
            if (g.Drawable is null || f.Width <= 0 || f.Height <= 0) return;
            using var canvas = new PictureCanvas(0, 0, (float)f.Width, (float)f.Height);
            g.Drawable.Draw(canvas, new RectF(0, 0, (float)f.Width, (float)f.Height));
        }

        static readonly PropertyMapper<IView, HeadlessViewHandler> Mapper = new(ViewHandler.ViewMapper)
        {
            [nameof(IView.Visibility)] = (h, v) => h.PlatformView.Hidden = v.Visibility != Visibility.Visible,
            [nameof(IView.InputTransparent)] = (h, v) => h.PlatformView.UserInteractionEnabled = !v.InputTransparent,
            [nameof(IView.Opacity)] = (h, v) => h.PlatformView.Alpha = (System.Runtime.InteropServices.NFloat)v.Opacity,
            [nameof(IView.AutomationId)] = (h, v) => h.PlatformView.AccessibilityIdentifier = v.AutomationId,
            [nameof(IText.Text)] = (h, v) => { if (h.PlatformView is UILabel l && v is IText t) l.Text = t.Text; },
        };

        static readonly CommandMapper<IView, HeadlessViewHandler> Commands = new(ViewHandler.ViewCommandMapper)
        {
            [nameof(IView.InvalidateMeasure)] = (h, _, _) => h._host.RequestRefresh(),
            [nameof(IGraphicsView.Invalidate)] = (_, v, _) => { if (v is IGraphicsView g) Draw(g); },
            [nameof(IScrollView.RequestScrollTo)] = (_, v, args) =>
            {
                if (v is not IScrollView scroll || args is not ScrollToRequest request) return;
                scroll.HorizontalOffset = request.HorizontalOffset;
                scroll.VerticalOffset = request.VerticalOffset;
                scroll.ScrollFinished();
            },
            // A navigation page's push or pop is done at once: the new stack is the one shown.
            [nameof(IStackNavigation.RequestNavigation)] = (h, v, args) =>
            {
                if (v is IStackNavigation nav && args is NavigationRequest request)
                {
                    nav.NavigationFinished(request.NavigationStack);
                    h._host.RequestRefresh();
                }
            },
        };

        public HeadlessViewHandler(HostWindow host) : base(Mapper, Commands) => _host = host;

        UIView? IPlatformViewHandler.PlatformView => PlatformView;

        protected override UIView CreatePlatformView() => VirtualView switch
        {
            IButton => new UIButton(),
            ILabel => new UILabel(),
            IScrollView => new UIScrollView(),
            _ => new UIView(),
        };

        /// <summary>
        /// Nothing is drawn here: a layout (or page, border, scroll view) wants what its
        /// cross-platform measure says, as a UIKit container view asks it; a view with text wants
        /// the text's size (see TextSize). As MAUI's iOS layer resolves it, a view then takes the
        /// size it requests, else the measured one, held to its maximum and then its minimum.
        /// </summary>
        public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            var v = VirtualView;
            var size = v is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
                : v is IText { Text: { Length: > 0 } text } ? TextSize(v, text, widthConstraint)
                : Size.Zero;
            return new Size(Resolve(size.Width, v.Width, v.MinimumWidth, v.MaximumWidth), Resolve(size.Height, v.Height, v.MinimumHeight, v.MaximumHeight));
        }

        /// <summary>The requested length if set, else the measured one; the maximum wins over both, the minimum over all (an unset one is NaN).</summary>
        static double Resolve(double measured, double requested, double min, double max)
        {
            var length = requested >= 0 ? requested : measured;
            if (length > max) length = max;
            return length < min ? min : length;
        }

        /// <summary>
        /// The text's size without a font engine: each character 0.55 of the font size wide (a
        /// full-width CJK character 1.0), lines of 1.25 times the size, wrapped at the width
        /// constraint, plus the view's padding. Font size 14 unless the view sets one.
        /// </summary>
        static Size TextSize(IView v, string text, double widthConstraint)
        {
            var fontSize = v is ITextStyle { Font.Size: > 0 } style ? style.Font.Size : 14;
            var pad = v is IPadding p ? p.Padding : default;
            double widest = 0;
            int lines = 0;
            foreach (var line in text.Split('\n'))
            {
                double w = 0;
                foreach (var c in line) w += (c >= 0x2E80 ? 1.0 : 0.55) * fontSize;
                var room = Math.Max(fontSize, widthConstraint - pad.HorizontalThickness);
                int wraps = double.IsInfinity(room) ? 1 : Math.Max(1, (int)Math.Ceiling(w / room));
                lines += wraps;
                widest = Math.Max(widest, Math.Min(w, room));
            }
            return new Size(Math.Ceiling(widest + pad.HorizontalThickness), Math.Ceiling(lines * fontSize * 1.25 + pad.VerticalThickness));
        }

        /// <summary>Places the view, then lays out its children inside it, as UIKit's LayoutSubviews does.</summary>
        public override void PlatformArrange(Rect rect)
        {
            PlatformView.Frame = new CGRect(rect.X, rect.Y, rect.Width, rect.Height);
            if (VirtualView is ICrossPlatformLayout layout)
                layout.CrossPlatformArrange(new Rect(0, 0, rect.Width, rect.Height));
        }
    }

    internal sealed class HeadlessWindowHandler : ElementHandler<IWindow, UIWindow>
    {
        readonly HostWindow _host;

        static readonly PropertyMapper<IWindow, HeadlessWindowHandler> Mapper = new(ElementHandler.ElementMapper)
        {
            [nameof(IWindow.Content)] = (h, _) => h._host.RequestRefresh(),
        };

        static readonly CommandMapper<IWindow, HeadlessWindowHandler> Commands = new(ElementHandler.ElementCommandMapper)
        {
            [nameof(IWindow.RequestDisplayDensity)] = (h, _, args) =>
            {
                if (args is DisplayDensityRequest r) r.SetResult((float)h._host.UIWindow.Screen.Scale);
            },
        };

        public HeadlessWindowHandler(HostWindow host) : base(Mapper, Commands) => _host = host;

        protected override UIWindow CreatePlatformElement() => _host.UIWindow;
    }

    internal sealed class HeadlessApplicationHandler : ElementHandler<IApplication, UIApplication>
    {
        static readonly CommandMapper<IApplication, HeadlessApplicationHandler> Commands = new(ElementHandler.ElementCommandMapper)
        {
            // The request's state names the window the app asked to open.
            [nameof(IApplication.OpenWindow)] = (h, app, args) => OpenWindow(app, h.MauiContext!, (args as OpenWindowRequest)?.State),
            [nameof(IApplication.CloseWindow)] = (_, _, args) => { if (args is IWindow w) CloseWindow(w); },
            ["Terminate"] = (_, _, _) => Terminate(),
        };

        public HeadlessApplicationHandler() : base(new PropertyMapper<IApplication, HeadlessApplicationHandler>(ElementHandler.ElementMapper), Commands) { }

        protected override UIApplication CreatePlatformElement() => UIApplication.SharedApplication;
    }
}
