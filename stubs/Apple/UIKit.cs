/*
 * Stands in for Apple's UIKit binding (UIKit namespace): the application object and its delegate
 * base, responders with key commands, the view tree (frames, window lookup, coordinate
 * conversion, hit testing, gesture recognizers), windows, the screen, colours, labels, buttons,
 * scroll views, touches, and the scene types a scene delegate receives. Nothing is drawn: the
 * views only keep what the app reads back. UIApplication.Main hands the launch to
 * Microsoft.Maui.AppleHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace UIKit;

public class UIResponder : NSObject
{
    /// <summary>Key commands this responder answers; the host sends a matching key to the command's selector.</summary>
    public virtual UIKeyCommand[] KeyCommands => Array.Empty<UIKeyCommand>();
}

public class UIApplication : UIResponder
{
    public static UIApplication SharedApplication { get; } = new();

    public IUIApplicationDelegate? Delegate { get; set; }

    /// <summary>
    /// Runs the app: creates the delegate, launches it and runs the main loop until the window
    /// closes or the process is asked to end (see Microsoft.Maui.AppleHost).
    /// </summary>
    public static void Main(string[] args, string? principalClassName, Type? delegateType)
        => Microsoft.Maui.AppleHost.Run(args, delegateType ?? throw new ArgumentNullException(nameof(delegateType)));
}

public interface IUIApplicationDelegate
{
    bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions);
    void WillTerminate(UIApplication application);
}

public class UIApplicationDelegate : UIResponder, IUIApplicationDelegate
{
    public virtual bool FinishedLaunching(UIApplication application, NSDictionary? launchOptions) => true;
    public virtual void WillTerminate(UIApplication application) { }
}

[Flags]
public enum UIKeyModifierFlags : long
{
    AlphaShift = 1 << 16,
    Shift = 1 << 17,
    Control = 1 << 18,
    Alternate = 1 << 19,
    Command = 1 << 20,
    NumericPad = 1 << 21,
}

public class UIKeyCommand : NSObject
{
    public static NSString UpArrow { get; } = new("UIKeyInputUpArrow");
    public static NSString DownArrow { get; } = new("UIKeyInputDownArrow");
    public static NSString LeftArrow { get; } = new("UIKeyInputLeftArrow");
    public static NSString RightArrow { get; } = new("UIKeyInputRightArrow");
    public static NSString PageUp { get; } = new("UIKeyInputPageUp");
    public static NSString PageDown { get; } = new("UIKeyInputPageDown");

    UIKeyCommand(NSString input, UIKeyModifierFlags modifierFlags, Selector action)
    {
        Input = input;
        ModifierFlags = modifierFlags;
        Action = action;
    }

    public static UIKeyCommand Create(NSString input, UIKeyModifierFlags modifierFlags, Selector action)
        => new(input, modifierFlags, action);

    public NSString Input { get; }
    public UIKeyModifierFlags ModifierFlags { get; }
    public Selector Action { get; }
    public bool WantsPriorityOverSystemBehavior { get; set; }
}

public class UIColor : NSObject
{
    public UIColor(NFloat red, NFloat green, NFloat blue, NFloat alpha) { R = red; G = green; B = blue; A = alpha; }

    public NFloat R { get; }
    public NFloat G { get; }
    public NFloat B { get; }
    public NFloat A { get; }

    public static UIColor Black { get; } = new(0, 0, 0, 1);
    public static UIColor Clear { get; } = new(0, 0, 0, 0);
}

public class UIEvent : NSObject { }

public class UITouch : NSObject
{
    /// <summary>A touch at a point of a view's own space.</summary>
    public UITouch(UIView view, CGPoint location)
    {
        View = view;
        Location = location;
    }

    public UIView? View { get; }
    /// <summary>Where the touch is now, in its view's space (the host moves it along a drag).</summary>
    internal CGPoint Location { get; set; }

    public CGPoint LocationInView(UIView? view) => View is null ? Location : View.ConvertPointToView(Location, view);
}

public class UIView : UIResponder
{
    readonly List<UIView> _subviews = new();
    readonly List<UIGestureRecognizer> _recognizers = new();
    CGRect _frame;

    public UIView() { }
    public UIView(CGRect frame) => _frame = frame;

    public virtual CGRect Frame
    {
        get => _frame;
        set => _frame = value;
    }

    /// <summary>The view's own space: origin 0,0 and the frame's size.</summary>
    public CGRect Bounds
    {
        get => new(0, 0, _frame.Width, _frame.Height);
        set => _frame = new CGRect(_frame.X, _frame.Y, value.Width, value.Height);
    }

    public UIColor? BackgroundColor { get; set; }
    public bool UserInteractionEnabled { get; set; } = true;
    public bool MultipleTouchEnabled { get; set; }
    public bool Hidden { get; set; }
    public NFloat Alpha { get; set; } = 1;
    public string? AccessibilityIdentifier { get; set; }

    public UIView? Superview { get; private set; }
    public UIView[] Subviews => _subviews.ToArray();

    /// <summary>The window at the top of the superview chain, or null while detached.</summary>
    public virtual UIWindow? Window
    {
        get
        {
            for (var v = Superview; v != null; v = v.Superview)
                if (v is UIWindow w) return w;
            return null;
        }
    }

    public void AddSubview(UIView view)
    {
        view.RemoveFromSuperview();
        _subviews.Add(view);
        view.Superview = this;
    }

    public void RemoveFromSuperview()
    {
        Superview?._subviews.Remove(this);
        Superview = null;
    }

    public UIGestureRecognizer[]? GestureRecognizers => _recognizers.ToArray();

    public void AddGestureRecognizer(UIGestureRecognizer recognizer)
    {
        recognizer.View?.RemoveGestureRecognizer(recognizer);
        _recognizers.Add(recognizer);
        recognizer.View = this;
    }

    public void RemoveGestureRecognizer(UIGestureRecognizer recognizer)
    {
        if (_recognizers.Remove(recognizer)) recognizer.View = null;
    }

    /// <summary>The view's origin in the space of the topmost view of its chain.</summary>
    CGPoint Origin()
    {
        double x = 0, y = 0;
        for (var v = this; v != null; v = v.Superview)
        {
            if (v.Superview is null) break;   // the root's own frame is its place on screen
            x += v._frame.X;
            y += v._frame.Y;
        }
        return new CGPoint(x, y);
    }

    public CGPoint ConvertPointToView(CGPoint point, UIView? toView)
    {
        var a = Origin();
        var b = toView?.Origin() ?? default;
        return new CGPoint(point.X + a.X - b.X, point.Y + a.Y - b.Y);
    }

    public CGRect ConvertRectToView(CGRect rect, UIView? toView)
        => new(ConvertPointToView(rect.Location, toView), rect.Size);

    public bool IsDescendantOfView(UIView view)
    {
        for (var v = this; v != null; v = v.Superview)
            if (ReferenceEquals(v, view)) return true;
        return false;
    }

    public bool PointInside(CGPoint point, UIEvent? uievent) => Bounds.Contains(point);

    /// <summary>
    /// The deepest visible, touchable view under a point of this view's space: later subviews lie
    /// on top, so they are asked first.
    /// </summary>
    public virtual UIView? HitTest(CGPoint point, UIEvent? uievent)
    {
        if (Hidden || !UserInteractionEnabled || Alpha < 0.01 || !PointInside(point, uievent)) return null;
        for (int i = _subviews.Count - 1; i >= 0; i--)
        {
            var s = _subviews[i];
            var local = new CGPoint(point.X - s._frame.X, point.Y - s._frame.Y);
            var hit = s.HitTest(local, uievent);
            if (hit != null) return hit;
        }
        return this;
    }
}

public class UIScreen : NSObject
{
    public static UIScreen MainScreen { get; } = new();

    /// <summary>Points to pixels: 2, a Retina display.</summary>
    public NFloat Scale { get; set; } = 2;
    public CGRect Bounds { get; set; } = new(0, 0, 1920, 1080);
}

public class UIWindow : UIView
{
    public UIWindow() { }
    public UIWindow(CGRect frame) : base(frame) { }

    public UIScreen Screen { get; set; } = UIScreen.MainScreen;
    public bool IsKeyWindow { get; private set; }

    public override UIWindow? Window => this;

    public void MakeKeyAndVisible()
    {
        IsKeyWindow = true;
        Hidden = false;
    }
}

public enum UITextAlignment : long
{
    Left,
    Center,
    Right,
    Justified,
    Natural,
}

public class UILabel : UIView
{
    public string? Text { get; set; }
    public UITextAlignment TextAlignment { get; set; } = UITextAlignment.Natural;
}

public class UIButton : UIView
{
    public UILabel? TitleLabel { get; } = new();
}

public class UIScrollView : UIView
{
}

public enum UIGestureRecognizerState : long
{
    Possible,
    Began,
    Changed,
    Ended,
    Cancelled,
    Failed,
    Recognized = Ended,
}

[Flags]
public enum UIScrollTypeMask : long
{
    Discrete = 1,
    Continuous = 2,
    All = Discrete | Continuous,
}

/// <summary>
/// Takes touches fed by the host (Began/Moved/Ended/Cancelled) and calls its targets whenever its
/// state changes, as UIKit does.
/// </summary>
public class UIGestureRecognizer : NSObject
{
    readonly List<Action> _targets = new();
    UIGestureRecognizerState _state;

    public UIView? View { get; internal set; }

    public UIGestureRecognizerState State
    {
        get => _state;
        set
        {
            _state = value;
            if (value != UIGestureRecognizerState.Possible)
                foreach (var t in _targets.ToArray()) t();
        }
    }

    public bool CancelsTouchesInView { get; set; } = true;
    public bool DelaysTouchesBegan { get; set; }
    public bool DelaysTouchesEnded { get; set; } = true;
    public Func<UIGestureRecognizer, UIGestureRecognizer, bool>? ShouldRecognizeSimultaneously { get; set; }

    public void AddTarget(Action action) => _targets.Add(action);

    public virtual void TouchesBegan(NSSet touches, UIEvent evt) { }
    public virtual void TouchesMoved(NSSet touches, UIEvent evt) { }
    public virtual void TouchesEnded(NSSet touches, UIEvent evt) { }
    public virtual void TouchesCancelled(NSSet touches, UIEvent evt) { }
    public virtual void Reset() => _state = UIGestureRecognizerState.Possible;
}

public class UIPinchGestureRecognizer : UIGestureRecognizer
{
    /// <summary>The scale since the pinch began (1 at the start).</summary>
    public NFloat Scale { get; set; } = 1;
}

public class UIPanGestureRecognizer : UIGestureRecognizer
{
    CGPoint _translation;

    public UIScrollTypeMask AllowedScrollTypesMask { get; set; }
    public nuint MaximumNumberOfTouches { get; set; } = nuint.MaxValue;

    /// <summary>The pan's travel since it began, in a view's space (only the direction of the view matters here).</summary>
    public CGPoint TranslationInView(UIView? view) => _translation;

    public void SetTranslation(CGPoint translation, UIView? view) => _translation = translation;
}

public class UIScene : UIResponder
{
    public UISceneSession Session { get; } = new();
}

public class UISceneSession : NSObject
{
}

public class UIWindowScene : UIScene
{
    public UIWindow[] Windows => WindowList.ToArray();
    internal readonly List<UIWindow> WindowList = new();
}

public class UIOpenUrlContext : NSObject
{
    public UIOpenUrlContext(NSUrl url) => Url = url;
    public NSUrl Url { get; }
}

/// <summary>What a scene is opened with: the links and handed-off activities that started it.</summary>
public class UISceneConnectionOptions : NSObject
{
    public UISceneConnectionOptions(NSSet<UIOpenUrlContext> urlContexts, NSSet<NSUserActivity> userActivities)
    {
        UrlContexts = urlContexts;
        UserActivities = userActivities;
    }

    public NSSet<UIOpenUrlContext> UrlContexts { get; }
    public NSSet<NSUserActivity> UserActivities { get; }
}
