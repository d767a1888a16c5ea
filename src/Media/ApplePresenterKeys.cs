/*
 * The presenter keys the app window answers to on Apple systems: right and down arrows, page down,
 * space and return step forward, left and up arrows, page up and delete step back. Each key command
 * calls the AppDelegate's evsaliaPresenterNext: or evsaliaPresenterPrevious: action, which lands
 * here and is passed to PresenterInput as a "key" command.
 */
using Foundation;
using ObjCRuntime;
using UIKit;

namespace NorroRia.Media;

/// <summary>発表の送り・戻しのキー（窓のキー命令）。</summary>
public static class ApplePresenterKeys
{
    private static UIKeyCommand[]? _commands;

    /// <summary>窓に渡すキー命令（一度作って使い回す）。</summary>
    public static UIKeyCommand[] Commands => _commands ??=
    [
        Make(UIKeyCommand.RightArrow, "evsaliaPresenterNext:"),
        Make(UIKeyCommand.DownArrow, "evsaliaPresenterNext:"),
        Make(UIKeyCommand.PageDown, "evsaliaPresenterNext:"),
        Make(new NSString(" "), "evsaliaPresenterNext:"),
        Make(new NSString("\r"), "evsaliaPresenterNext:"),
        Make(UIKeyCommand.LeftArrow, "evsaliaPresenterPrevious:"),
        Make(UIKeyCommand.UpArrow, "evsaliaPresenterPrevious:"),
        Make(UIKeyCommand.PageUp, "evsaliaPresenterPrevious:"),
        Make(new NSString("\b"), "evsaliaPresenterPrevious:"),
    ];

    private static UIKeyCommand Make(NSString input, string action)
    {
        var c = UIKeyCommand.Create(input, 0, new Selector(action));
        // The window's own focus movement must not take the arrows first.
        c.WantsPriorityOverSystemBehavior = true;
        return c;
    }

    public static bool Next() => PresenterInput.Raise(PresenterInput.Command.Next, "key");

    public static bool Previous() => PresenterInput.Raise(PresenterInput.Command.Previous, "key");
}
